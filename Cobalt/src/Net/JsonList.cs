/*
 * Holds a JSON array as a mutable list of JsonValue items, which may be null. Each IList member
 * passes straight through to the private List. GetValue turns the whole tree into plain objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cobalt.Net
{
	public sealed class JsonList
		: JsonStructuredValue,
		  IList<JsonValue>
	{
		private List<JsonValue> values = new List<JsonValue>();
		public int IndexOf(JsonValue item)
		{
			return values.IndexOf(item);
		}

		public void Insert(int index, JsonValue item)
		{
			values.Insert(index, item);
		}

		public void RemoveAt(int index)
		{
			values.RemoveAt(index);
		}

		public JsonValue this[int index]
		{
			get { return values[index]; }
			set { values[index] = value; }
		}

		public void Add(JsonValue item)
		{
			values.Add(item);
		}

		public void Clear()
		{
			values.Clear();
		}

		public bool Contains(JsonValue item)
		{
			return values.Contains(item);
		}

		void ICollection<JsonValue>.CopyTo(JsonValue[] array, int arrayIndex)
		{
			values.CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return values.Count; }
		}

		bool ICollection<JsonValue>.IsReadOnly
		{
			get { return false; }
		}

		public bool Remove(JsonValue item)
		{
			return values.Remove(item);
		}

		/// <summary>
		/// Returns the List's struct enumerator, so a foreach over a JsonList does not box; the
		/// explicit interface versions below serve generic callers.
		/// </summary>
		public List<JsonValue>.Enumerator GetEnumerator()
		{
			return values.GetEnumerator();
		}

		IEnumerator<JsonValue> IEnumerable<JsonValue>.GetEnumerator()
		{
			return ((IEnumerable<JsonValue>)values).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)values).GetEnumerator();
		}

		/// <summary>
		/// Each item's GetValue is called in turn, so nested lists and objects become nested
		/// List&lt;object&gt; or Dictionary&lt;string, object&gt;. A null item stays null, so the
		/// result's count always equals Count.
		/// </summary>
		public override object GetValue()
		{
			List<object> list = new List<object>(values.Count);
			foreach (JsonValue value in values)
				list.Add(value != null ? value.GetValue() : null);
			return list;
		}
	}
}
