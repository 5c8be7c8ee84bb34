/*
 * Converts a tree of Lua values (nil, booleans, numbers, strings, plain tables) to a binary stream
 * and back. Writing first gathers every non-empty string and table into an ObjTable, numbering
 * them from 1 in depth-first order with each object once, so shared and cyclic tables survive. The
 * stream then holds a header, a Nil-ended list declaring each object, each table's key/value pairs
 * ending in Nil, and finally the root value; elsewhere strings and tables appear as Object
 * references by zero-based index. Reading creates all tables empty before filling any, so
 * references to later or enclosing tables resolve.
 */
using System;
using System.IO;
using Henchmen.Lua;
using System.IO.Compression;

namespace Cobalt.Data
{
	public static class LuaValueSerializer
	{
		/// <summary>
		/// Gathering runs before any byte reaches dest, so a value holding an unsupported type
		/// throws with the stream untouched.
		/// </summary>
		public static void WriteValue(Value val, Stream dest)
		{
			var objTable = new ObjTable(true);
			GatherObjTableValues(val, objTable);

			var writer = new BinaryWriter(dest);
			writer.Write(FileMagic);
			writer.Write(FileFormatVersion);

			// Declares objects in registration order; the reader rebuilds the same numbering from
			// this list.
			for (int i = 1; i <= objTable.Count; i++)
			{
				var entry = objTable[i];
				switch (entry.ValueType)
				{
					case LValueType.String:
						var ls = (LString)entry;

						byte[] buf;
						int stringOffs, stringLen;
						ls.UnsafeGetDataBuffer(out buf, out stringOffs, out stringLen);
						writer.Write((byte)TypeTag.String);
						Helpers.WriteCInt(writer, stringLen);
						writer.Write(buf, stringOffs, stringLen);
						break;

					case LValueType.Table:
						writer.Write((byte)TypeTag.Table);
						break;
				}
			}

			writer.Write((byte)TypeTag.Nil);

			// Only tables have a pair section; strings are skipped here and in ReadValue alike,
			// keeping both loops in step.
			for (int i = 1; i <= objTable.Count; i++)
			{
				var table = objTable[i].ToTable();
				if (table == null) continue;
				foreach (var kv in table)
				{
					WriteValue(kv.Key, writer, objTable);
					WriteValue(kv.Value, writer, objTable);
				}
				// A Nil tag in key position ends this table's pairs.
				writer.Write((byte)TypeTag.Nil);
			}
			WriteValue(val, writer, objTable);
		}
		static void WriteValue(Value val, BinaryWriter writer, ObjTable objTable)
		{
			switch (val.ValueType)
			{
				case LValueType.Nil:
					writer.Write((byte)TypeTag.Nil);
					break;

				case LValueType.Bool:
					writer.Write((byte)(val.IsTrue ? TypeTag.True : TypeTag.False));
					break;

				case LValueType.Number:
					// Zero and one take a single byte; any other number takes the tag plus an
					// 8-byte double, e.g. 2.5 uses 9 bytes. Negative zero compares equal to 0 and
					// is written as Zero.
					var number = (double)val;
					if (number == 0)
						writer.Write((byte)TypeTag.Zero);
					else if (number == 1)
						writer.Write((byte)TypeTag.One);
					else
					{
						writer.Write((byte)TypeTag.Number);
						writer.Write((double)val);
					}
					break;

				case LValueType.String:
					var ls = (LString)val;
					if (ls.Length == 0)
					{
						writer.Write((byte)TypeTag.EmptyString);
						break;
					}
					writer.Write((byte)TypeTag.Object);
					// Indexes are stored zero-based: the first registered object, number 1, is
					// written as 0.
					Helpers.WriteCInt(writer, (int)objTable[val] - 1);
					break;

				case LValueType.Table:
					writer.Write((byte)TypeTag.Object);
					Helpers.WriteCInt(writer, (int)objTable[val] - 1);
					break;
			}
		}

		static void GatherObjTableValues(Value val, ObjTable objTable)
		{
			switch (val.ValueType)
			{
				case LValueType.Nil:
				case LValueType.Bool:
				case LValueType.Number:
					break;

				case LValueType.String:
					var ls = (LString)val;
					if (ls.Length == 0)
						break;
					objTable.RegisterObject(val);
					break;

				case LValueType.Table:
					var table = (Table)val;
					// Only exact Table instances are accepted; subclasses such as script handles
					// throw.
					if (table.GetType() != typeof(Table))
						throw new ArgumentException("Can't serialize custom object types.");
					if (objTable.ContainsKey(val))
						break; // already gathered: a shared or cyclic table is walked once

					objTable.RegisterObject(val);
					foreach (var kv in table)
					{
						GatherObjTableValues(kv.Key, objTable);
						GatherObjTableValues(kv.Value, objTable);
					}
					break;

				default:
					throw new ArgumentException("Can't serialize custom object types.");
			}
		}

		public static Value ReadValue(Stream src)
		{
			var reader = new BinaryReader(src);

			if (reader.ReadInt32() != FileMagic || reader.ReadInt32() != FileFormatVersion)
				throw new InvalidDataException("Invalid header.");

			var objTable = new ObjTable(false);
			bool done = false;
			while (!done)
			{
				switch ((TypeTag)reader.ReadByte())
				{
					case TypeTag.Nil:
						done = true;
						break;

					case TypeTag.String:
						var strLen = Helpers.ReadCInt(reader);
						int strOffs;
						var str = LString.AllocBuffer(strLen, out strOffs);
						reader.Read(str, strOffs, strLen);
						objTable.RegisterObject(LString.FinishBuffer(str));
						break;

					case TypeTag.Table:
						objTable.RegisterObject(new Table());
						break;

					default:
						throw new InvalidDataException("Invalid or corrupt data.");
				}
			}

			for (int i = 1; i <= objTable.Count; i++)
			{
				var table = objTable[i].ToTable();
				if (table == null) continue;
				for (;;)
				{
					var key = ReadValue(reader, objTable);
					if (key.IsNil) break;
					var val = ReadValue(reader, objTable);
					table[key] = val;
				}
			}
			return ReadValue(reader, objTable);
		}

		static Value ReadValue(BinaryReader reader, ObjTable objTable)
		{
			var tag = (TypeTag)reader.ReadByte();
			switch (tag)
			{
				case TypeTag.Nil:
					return Value.Nil;

				case TypeTag.True:
					return true;

				case TypeTag.False:
					return false;

				case TypeTag.Zero:
					return 0;

				case TypeTag.One:
					return 1;

				case TypeTag.Number:
					return reader.ReadDouble();

				case TypeTag.EmptyString:
					return LString.Empty;

				case TypeTag.String:
					var stringLen = Helpers.ReadCInt(reader);
					int stringOffs;
					var stringBuf = LString.AllocBuffer(stringLen, out stringOffs);
					reader.Read(stringBuf, stringOffs, stringLen);
					return LString.FinishBuffer(stringBuf);

				case TypeTag.Object:
					// Undoes the zero-based encoding; an index past the registered objects finds
					// nil and is rejected as corrupt.
					var index = Helpers.ReadCInt(reader) + 1;
					var obj = objTable[index];
					if (obj.IsNil) throw new InvalidDataException();
					return obj;

				default:
					throw new InvalidDataException();
			}
		}

		const int FileMagic = 0x42BEEF42;
		const int FileFormatVersion = 2;

		/// <summary>
		/// These numbers are written to the stream, so reordering or inserting members changes the
		/// format ReadValue expects; Number through Object take 5 to 9.
		/// </summary>
		enum TypeTag
		{
			Nil = 0,
			True = 1,
			False = 2,
			Zero = 3,
			One = 4,
			Number,
			EmptyString,
			String,
			Table,
			Object
		}

		/// <summary>
		/// Positions 1..Count hold objects in registration order; when writing it also maps each
		/// object back to its position, which lets WriteValue find indexes and makes RegisterObject
		/// skip repeats.
		/// </summary>
		class ObjTable : Table
		{
			public ObjTable(bool forWriting) : base(512, forWriting ? 512 : 0)
			{
				this.isForWriting = forWriting;
			}
			bool isForWriting;
			public int Count;

			public void RegisterObject(Value val)
			{
				if (ContainsKey(val)) return;

				int i = ++Count;
				this[i] = val;
				if (isForWriting)
					this[val] = i;
			}
		}
	}
}
