// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// A Value wraps one MoonSharp DynValue (null is nil).
using System;
using MoonSharp.Interpreter;
using MoonSharp.Interpreter.Interop;

namespace Henchmen.Lua
{
	public struct Value
	{
		internal readonly DynValue D;

		internal Value(DynValue d)
		{
			D = d == null || d.IsNil() ? null : d;
		}

		/// <summary>Wraps a C# object as userdata; an IHasMetatable supplies its __index.</summary>
		public Value(object userData)
		{
			D = UserData.Create(userData, Descriptor.Instance);
		}

		public static readonly Value Nil = new Value();

		/// <summary>A unique key that equals nothing but itself.</summary>
		public static Value CreateSentinel(string name)
		{
			return new Value(new Sentinel(name));
		}

		internal DynValue Dyn { get { return D ?? DynValue.Nil; } }

		public LValueType ValueType
		{
			get
			{
				switch (D == null ? DataType.Nil : D.Type)
				{
					case DataType.Nil: return LValueType.Nil;
					case DataType.Boolean: return LValueType.Bool;
					case DataType.Number: return LValueType.Number;
					case DataType.String: return LValueType.String;
					case DataType.Table: return LValueType.Table;
					case DataType.Function:
					case DataType.ClrFunction: return LValueType.Function;
					default: return LValueType.UserData;
				}
			}
		}

		public bool IsNil { get { return D == null; } }
		public bool IsNotNil { get { return D != null; } }
		public bool IsTrue { get { return ToBool(); } }
		public bool IsLString { get { return D != null && D.Type == DataType.String; } }
		public bool IsNumber { get { return D != null && D.Type == DataType.Number; } }

		public Table ToTable()
		{
			return D != null && D.Type == DataType.Table ? Table.Wrap(D.Table) : null;
		}

		public Callable ToCallable()
		{
			return new Callable(D != null && (D.Type == DataType.Function || D.Type == DataType.ClrFunction) ? D : null);
		}

		/// <summary>Strings, and numbers in their text form; anything else gives the nil string.</summary>
		public LString ToLString()
		{
			return D == null ? new LString() : LString.FromLua(D.CastToString());
		}

		public bool ToBool() { return D != null && D.CastToBool(); }
		public double ToDouble() { return D == null ? 0 : D.CastToNumber() ?? 0; }
		public uint ToUInt32() { return (uint)(long)ToDouble(); }
		public object ToUserData() { return D != null && D.UserData != null ? D.UserData.Object : null; }

		public T As<T>() where T : class
		{
			return (ToTable() ?? ToUserData()) as T;
		}

		public static implicit operator Value(bool b) { return new Value(DynValue.NewBoolean(b)); }
		public static implicit operator Value(int n) { return new Value(DynValue.NewNumber(n)); }
		public static implicit operator Value(uint n) { return new Value(DynValue.NewNumber(n)); }
		public static implicit operator Value(float n) { return new Value(DynValue.NewNumber(n)); }
		public static implicit operator Value(double n) { return new Value(DynValue.NewNumber(n)); }
		public static implicit operator Value(string s) { return (LString)s; }
		public static implicit operator Value(LString s) { return new Value(s.IsNil ? null : DynValue.NewString(s.ToLua())); }
		public static implicit operator Value(Table t) { return new Value(t == null ? null : DynValue.NewTable(t.M)); }
		public static implicit operator Value(UserCallback cb) { return (Callable)cb; }
		public static implicit operator Value(Callable c) { return new Value(c.D); }
		public static implicit operator Value(Function f) { return new Value(f == null ? null : f.D); }

		public static implicit operator float(Value v) { return (float)v.ToDouble(); }
		public static implicit operator uint(Value v) { return v.ToUInt32(); }
		public static explicit operator int(Value v) { return (int)(long)v.ToDouble(); }
		public static explicit operator double(Value v) { return v.ToDouble(); }
		public static explicit operator LString(Value v) { return v.ToLString(); }
		public static explicit operator Table(Value v) { return v.ToTable(); }

		sealed class Sentinel
		{
			readonly string name;
			public Sentinel(string name) { this.name = name; }
			public override string ToString() { return name; }
		}

		/// <summary>Userdata reads go through the __index table of the object's metatable.</summary>
		sealed class Descriptor : IUserDataDescriptor
		{
			public static readonly Descriptor Instance = new Descriptor();
			public string Name { get { return "userdata"; } }
			public Type Type { get { return typeof(object); } }

			public DynValue Index(Script script, object obj, DynValue index, bool isDirectIndexing)
			{
				var methods = (obj as IHasMetatable)?.Metatable?[Literals.TagMethod_Index].ToTable();
				return methods == null ? null : methods[new Value(index)].Dyn;
			}

			public bool SetIndex(Script script, object obj, DynValue index, DynValue value, bool isDirectIndexing) { return false; }
			public string AsString(object obj) { return obj.ToString(); }
			public DynValue MetaIndex(Script script, object obj, string metaname) { return null; }
			public bool IsTypeCompatible(Type type, object obj) { return type.IsInstanceOfType(obj); }
		}
	}
}
