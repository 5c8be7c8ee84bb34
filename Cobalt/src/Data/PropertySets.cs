/*
 * Reads flattened property sets from a resource stream and exposes them by index or name. Each set
 * is a contiguous, name-sorted run in a shared value array. Each value packs a name index and a
 * type into one word and keeps a type-dependent payload in a second word. PropertySetsLoader sizes
 * the arrays from the resource header and fills them from the stream. It then rewrites every name,
 * and every string payload, from a byte offset into the string blob to an index into a
 * deduplicated string table. PropertySet and PropertyValue are small struct views holding the
 * owner plus a copy of one record, and they resolve everything through the owner's arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Henchmen.Lua;

namespace Cobalt.Data
{
	public class PropertySets : Resource, IEnumerable<PropertySet>
	{
		/// <summary>
		/// Mask for the 24-bit name field of a value record, and also the value stored there when a
		/// value has no name; Name returns an empty string for it.
		/// </summary>
		internal const Int32 EmptyNameData = 0x00FFFFFF;
		/// <summary>
		/// Value of a string record's Data meaning the empty string; the loader leaves it
		/// untranslated and AsString maps it to an empty string.
		/// </summary>
		internal const UInt32 EmptyStringData = uint.MaxValue;

		/// <summary>
		/// One set's slice of the values array, packed into a single word: the low 22 bits give the
		/// first value index and the top 10 bits give the count. For example, 0x00C00005 decodes to
		/// FirstValue 5 and NumValues 3.
		/// </summary>
		internal struct PropSetRec
		{
			public UInt32 ValueRange;

			public Int32 FirstValue
			{
				get { return (Int32)(ValueRange & 0x003FFFFF); }
			}

			public Int32 NumValues
			{
				get { return (Int32)(ValueRange >> 22); }
			}
		}

		/// <summary>
		/// A value as stored: NameAndType holds the type in the top 8 bits and the name in the low
		/// 24 bits, and Data is read according to that type (string index, set index, dataA4 offset
		/// or dataObjs index).
		/// </summary>
		internal struct ValueRec
		{
			public UInt32 NameAndType;
			public UInt32 Data;

			public Int32 NameIndex
			{
				get { return (Int32)(NameAndType & EmptyNameData); }
				// Keeps the type byte and replaces only the name bits, so the value has to fit in
				// 24 bits or it would spill into the type.
				set { NameAndType = (NameAndType & 0xFF000000U) | (UInt32)value; }
			}

			public PropertyType PropertyType
			{
				get { return (PropertyType)(NameAndType >> 24); }
			}
		}

		internal PropSetRec[] propSets;
		internal ValueRec[] values;
		/// <summary>
		/// Deduplicated string table built by the loader; after loading, names and string payloads
		/// index into it.
		/// </summary>
		internal String[] strings;

		/// <summary>
		/// Words for PropertySetArray values: at the offset given by a value's Data there is a
		/// count, followed by that many set indices.
		/// </summary>
		internal UInt32[] dataA4;
		internal Resource[] dataObjs;

		internal PropertySets()
		{
		}

		public Int32 Count
		{
			get { return propSets.Length; }
		}

		/// <summary>
		/// Builds a fresh view over the record at the given index; an out-of-range index fails in
		/// the array access.
		/// </summary>
		public PropertySet this[Int32 index]
		{
			get
			{
				return new PropertySet(this, propSets[index]);
			}
		}

		public Enumerator GetEnumerator()
		{
			return new Enumerator(this);
		}

		IEnumerator<PropertySet> IEnumerable<PropertySet>.GetEnumerator()
		{
			return new Enumerator(this);
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return new Enumerator(this);
		}

		/// <summary>
		/// Allocation-free enumerator over the sets in order; index starts at -1, so Current is
		/// valid only after MoveNext has returned true.
		/// </summary>
		public struct Enumerator : IEnumerator<PropertySet>
		{
			PropertySets owner;
			Int32 index;

			internal Enumerator(PropertySets owner)
			{
				this.owner = owner;
				this.index = -1;
			}

			public void Reset()
			{
				index = -1;
			}

			public Boolean MoveNext()
			{
				return (++index) < owner.propSets.Length;
			}

			public PropertySet Current
			{
				get { return new PropertySet(owner, owner.propSets[index]); }
			}

			object IEnumerator.Current
			{
				get { return Current; }
			}

			void IDisposable.Dispose()
			{
			}
		}
	}

	public struct PropertySet
	{
		internal PropertySets owner;
		internal PropertySets.PropSetRec rec;

		public Int32 Count
		{
			get { return rec.NumValues; }
		}

		public PropertyValue this[Int32 index]
		{
			get
			{
				// Bounds are checked against this set's count rather than the shared array, so an
				// index cannot reach a neighbouring set's values.
				if (index < 0 || index >= rec.NumValues)
					throw new ArgumentOutOfRangeException("index");

				return new PropertyValue(owner, owner.values[rec.FirstValue + index]);
			}
		}

		/// <summary>
		/// A missing name yields default(PropertyValue), which has a null owner and an all-zero
		/// record, instead of throwing.
		/// </summary>
		public PropertyValue this[String name]
		{
			get
			{
				var index = FindValue(name);
				if (index == -1)
					return default(PropertyValue);

				return new PropertyValue(owner, owner.values[rec.FirstValue + index]);
			}
		}

		private Int32 FindValue(String name)
		{
			// Finds the index of the [sorted] value in the given property set that has the given name.
			// Returns -1 if not found.
			// Uses a binary search.

			var values = owner.values;
			var strings = owner.strings;

			Int32 lo = 0;
			// The ordinal comparison below must match the order the names were sorted in. For
			// example, with names a, c, m and a search for c, lo 0 and hi 2 give middle 1, which
			// matches on the first step.
			Int32 hi = rec.NumValues - 1;
			while (lo <= hi)
			{
				Int32 middle = (lo + hi) / 2;
				Int32 cmpResult = String.Compare(name, strings[values[rec.FirstValue + middle].NameIndex], StringComparison.Ordinal);
				if (cmpResult == 0)
					return middle;

				if (cmpResult < 0)
					hi = middle - 1;
				else
					lo = middle + 1;
			}

			return -1;
		}

		internal PropertySet(PropertySets owner, PropertySets.PropSetRec rec)
		{
			this.owner = owner;
			this.rec = rec;
		}
	}

	public struct PropertyValue
	{
		internal PropertySets owner;
		internal PropertySets.ValueRec rec;

		public String Name
		{
			get
			{
				if (rec.NameIndex == PropertySets.EmptyNameData)
					return String.Empty;
				return owner.strings[rec.NameIndex];
			}
		}

		public PropertyType PropertyType
		{
			get { return rec.PropertyType; }
		}

		public String AsString()
		{
			// Only String values hold a string index in Data, so any other type throws instead of
			// reinterpreting the payload.
			if (rec.PropertyType != PropertyType.String)
				throw new InvalidCastException();

			// Empty string..
			if (rec.Data == PropertySets.EmptyStringData)
				return String.Empty;

			// By this point the loader has rewritten Data from a blob offset to an index into the
			// string table.
			return owner.strings[rec.Data];
		}

		public static explicit operator String (PropertyValue value)
		{
			return value.AsString();
		}

		/// <summary>
		/// A PropertySet value accepts only index 0. A PropertySetArray reads its count at
		/// dataA4[Data] and its set indices right after it. For example, Data 4 with dataA4[4]
		/// equal to 2 allows indices 0 and 1, and index 1 reads the set index from dataA4[6].
		/// </summary>
		public PropertySet AsPropertySet(Int32 index = 0)
		{
			switch (rec.PropertyType)
			{
			case PropertyType.PropertySet:
				if (index != 0)
					throw new ArgumentOutOfRangeException("index");
				return owner[(Int32)rec.Data];

			case PropertyType.PropertySetArray:
				if (index < 0 || index >= owner.dataA4[rec.Data])
					throw new ArgumentOutOfRangeException("index");
				return owner[(Int32)owner.dataA4[rec.Data + 1 + index]];

			default:
				throw new InvalidCastException();
			}
		}

		public Resource AsResource(Int32 index = 0)
		{
			switch (rec.PropertyType)
			{
			case PropertyType.Resource:
				if (index != 0)
					throw new ArgumentOutOfRangeException("index");
				// Data indexes dataObjs, which LoadResource fills from the stream's references.
				return owner.dataObjs[rec.Data];

			case PropertyType.ResourceArray:
				throw new NotSupportedException();

			default:
				throw new InvalidCastException();
			}
		}

		public static explicit operator Resource (PropertyValue value)
		{
			return value.AsResource();
		}

		internal PropertyValue(PropertySets owner, PropertySets.ValueRec rec)
		{
			this.owner = owner;
			this.rec = rec;
		}
	}

	public class PropertySetsLoader : ResourceLoader
	{
		/// <summary>
		/// Sizes every array from the header: set count at 0, value count at 4, word count at 12
		/// and reference count at 16. LoadResource can then fill them; the string blob size at
		/// offset 8 is read there, and strings stays null until then.
		/// </summary>
		public override Resource ConstructResource(ResourceInfo info)
		{
			Int32 numPropSets = info.Header.GetInt32(0);
			Int32 numValues = info.Header.GetInt32(4);
			Int32 numA4 = info.Header.GetInt32(12);
			Int32 numObjRefs = info.Header.GetInt32(16);

			return new PropertySets {
				propSets = new PropertySets.PropSetRec[numPropSets],
				values = new PropertySets.ValueRec[numValues],
				dataA4 = new uint[numA4],
				dataObjs = new Resource[numObjRefs]
			};
		}

		/// <summary>
		/// Turns NUL-terminated UTF-8 strings at byte offsets in the blob into indices of a growing
		/// table; a repeated offset reuses its first index, so each distinct offset is decoded
		/// once.
		/// </summary>
		struct StrLoader
		{
			private Byte[] strData;
			private List<String> strs;
			private Dictionary<Int32, Int32> strMap;

			public StrLoader(Byte[] strData)
			{
				this.strData = strData;
				this.strs = new List<String>();
				this.strMap = new Dictionary<Int32, Int32>();
			}

			public Int32 Load(Int32 strOffset)
			{
				if (strOffset == PropertySets.EmptyNameData)
					return PropertySets.EmptyNameData;

				Int32 index;
				if (strMap.TryGetValue(strOffset, out index))
					return index;

				// Searches for the terminating zero starting at the offset; the bytes before it
				// form the string.
				Int32 nulIndex = Array.IndexOf<Byte>(strData, 0, strOffset);
				String str = Encoding.UTF8.GetString(strData, strOffset, nulIndex - strOffset);
				strs.Add(str);
				index = strs.Count - 1;
				strMap.Add(strOffset, index);

				return index;
			}

			public String[] GetStrings()
			{
				return this.strs.ToArray();
			}

			public String LoadString(Int32 strOffset)
			{
				Int32 index = Load(strOffset);
				return strs[index];
			}
		}

		/// <summary>
		/// Reads the stream in a fixed order: set records, value records at two words each, the
		/// string blob, the dataA4 words, then references. Each array is read straight after the
		/// previous one, so this order must match the data layout.
		/// </summary>
		public override void LoadResource(Resource res, PackLoader.ResourceStream data)
		{
			PropertySets ps = (PropertySets)res;

			var propSets = ps.propSets;
			for (Int32 i = 0; i < propSets.Length; ++i)
			{
				propSets[i].ValueRange = data.ReadUInt32();
			}

			var values = ps.values;
			for (Int32 i = 0; i < values.Length; ++i)
			{
				values[i].NameAndType = data.ReadUInt32();
				values[i].Data = data.ReadUInt32();
			}

			Int32 strDataSize = data.ResourceHeader.GetInt32(8);
			Byte[] strData = data.ReadBytes(strDataSize);
			data.Read(ps.dataA4, 0, ps.dataA4.Length);
			data.ReadReferences(ps.dataObjs, 0, ps.dataObjs.Length);

			StrLoader loader = new StrLoader(strData);
			for (Int32 i = 0; i < values.Length; ++i)
			{
				// Name offsets become string table indices in place, so afterwards NameIndex no
				// longer refers to the blob.
				values[i].NameIndex = loader.Load(values[i].NameIndex);
				// The empty string sentinel is not an offset; it passes through unchanged.
				if (values[i].PropertyType == PropertyType.String && values[i].Data != PropertySets.EmptyStringData)
				{
					values[i].Data = (uint)loader.Load((Int32)values[i].Data);
				}
			}
			// Taken only after every value has been resolved, so every index stored above falls
			// within the table.
			ps.strings = loader.GetStrings();
		}
	}

	/// <summary>
	/// Same offset-to-index table builder, but with no special case for the no-name value: every
	/// argument is treated as an offset.
	/// </summary>
	internal struct StrLoader
	{
		private Byte[] strData;
		private List<String> strs;
		private Dictionary<Int32, Int32> strMap;

		public StrLoader(Byte[] strData)
		{
			this.strData = strData;
			this.strs = new List<String>();
			this.strMap = new Dictionary<Int32, Int32>();
		}

		public Int32 Load(Int32 strOffset)
		{
			Int32 index;
			if (strMap.TryGetValue(strOffset, out index))
				return index;

			Int32 nulIndex = Array.IndexOf<Byte>(strData, 0, strOffset);
			String str = Encoding.UTF8.GetString(strData, strOffset, nulIndex - strOffset);
			strs.Add(str);
			index = strs.Count - 1;
			strMap.Add(strOffset, index);

			return index;
		}

		public String[] GetStrings()
		{
			return this.strs.ToArray();
		}

		public String LoadString(Int32 strOffset)
		{
			Int32 index = Load(strOffset);
			return strs[index];
		}
	}

	/// <summary>
	/// Same offset-to-index table builder, but it wraps the bytes before the terminating zero in
	/// LString values instead of decoding them as UTF-8.
	/// </summary>
	internal struct LStrLoader
	{
		private Byte[] strData;
		private List<LString> strs;
		private Dictionary<Int32, Int32> strMap;

		public LStrLoader(Byte[] strData)
		{
			this.strData = strData;
			this.strs = new List<LString>();
			this.strMap = new Dictionary<Int32, Int32>();
		}

		public Int32 Load(Int32 strOffset)
		{
			Int32 index;
			if (strMap.TryGetValue(strOffset, out index))
				return index;

			Int32 nulIndex = Array.IndexOf<Byte>(strData, 0, strOffset);
			LString str = new LString(strData, strOffset, nulIndex - strOffset);
			strs.Add(str);
			index = strs.Count - 1;
			strMap.Add(strOffset, index);

			return index;
		}

		public LString[] GetStrings()
		{
			return this.strs.ToArray();
		}

		public LString LoadString(Int32 strOffset)
		{
			Int32 index = Load(strOffset);
			return strs[index];
		}
	}
}
