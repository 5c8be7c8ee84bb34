/*
 * Holds a JSON object as a mutable map from string keys to JsonValue, which may be null. The
 * IDictionary members pass through to the private Dictionary. GetValueOrDefault and GetValue turn
 * entries into plain .NET values for callers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cobalt.Net
{
	public sealed class JsonObject
		: JsonStructuredValue,
		  IDictionary<string, JsonValue>
	{
		private Dictionary<string, JsonValue> values = new Dictionary<string, JsonValue>();

		/// <summary>
		/// A missing key and a null value both give defaultValue. If the stored node is itself a T
		/// (for example, T is JsonList), the node is returned. Otherwise its GetValue result is
		/// cast to T, so JsonBool.True with T = bool gives true. A mismatched T throws
		/// InvalidCastException.
		/// </summary>
		public T GetValueOrDefault<T>(string key, T defaultValue = default(T))
		{
			JsonValue jsonValue;
			if (!values.TryGetValue(key, out jsonValue) || jsonValue == null)
				return defaultValue;
			if (jsonValue is T)
				return (T)(object)jsonValue;
			return (T)jsonValue.GetValue();
		}

		/// <summary>
		/// Dictionary.Add throws on a duplicate key. The indexer setter replaces the existing value
		/// instead.
		/// </summary>
		public void Add(string key, JsonValue value)
		{
			values.Add(key, value);
		}

		public bool ContainsKey(string key)
		{
			return values.ContainsKey(key);
		}

		public ICollection<string> Keys
		{
			get { return values.Keys; }
		}

		public bool Remove(string key)
		{
			return values.Remove(key);
		}

		public bool TryGetValue(string key, out JsonValue value)
		{
			return values.TryGetValue(key, out value);
		}

		public ICollection<JsonValue> Values
		{
			get { return values.Values; }
		}

		public JsonValue this[string key]
		{
			// Reading a missing key throws KeyNotFoundException. Use TryGetValue or
			// GetValueOrDefault when the key may be absent.
			get { return values[key]; }
			set { values[key] = value; }
		}

		void ICollection<KeyValuePair<string, JsonValue>>.Add(KeyValuePair<string, JsonValue> item)
		{
			values.Add(item.Key, item.Value);
		}

		public void Clear()
		{
			values.Clear();
		}

		bool ICollection<KeyValuePair<string, JsonValue>>.Contains(KeyValuePair<string, JsonValue> item)
		{
			return ((ICollection<KeyValuePair<string, JsonValue>>)values).Contains(item);
		}

		void ICollection<KeyValuePair<string, JsonValue>>.CopyTo(KeyValuePair<string, JsonValue>[] array, int arrayIndex)
		{
			((ICollection<KeyValuePair<string, JsonValue>>)values).CopyTo(array, arrayIndex);
		}

		public int Count
		{
			get { return values.Count; }
		}

		bool ICollection<KeyValuePair<string, JsonValue>>.IsReadOnly
		{
			get { return false; }
		}

		bool ICollection<KeyValuePair<string, JsonValue>>.Remove(KeyValuePair<string, JsonValue> item)
		{
			return ((ICollection<KeyValuePair<string, JsonValue>>)values).Remove(item);
		}

		/// <summary>
		/// Exposes the Dictionary's struct enumerator so a foreach needs no boxed enumerator.
		/// </summary>
		public Dictionary<string, JsonValue>.Enumerator GetEnumerator()
		{
			return values.GetEnumerator();
		}

		IEnumerator<KeyValuePair<string, JsonValue>> IEnumerable<KeyValuePair<string, JsonValue>>.GetEnumerator()
		{
			return ((IEnumerable<KeyValuePair<string, JsonValue>>)values).GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return ((IEnumerable)values).GetEnumerator();
		}

		/// <summary>
		/// Converts recursively into a Dictionary&lt;string, object&gt; of the same size. A null
		/// value stays null under its key.
		/// </summary>
		public override object GetValue()
		{
			Dictionary<string, object> value = new Dictionary<string, object>(values.Count);
			foreach (KeyValuePair<string, JsonValue> entry in values)
				value.Add(entry.Key, entry.Value != null ? entry.Value.GetValue() : null);
			return value;
		}
	}
}
