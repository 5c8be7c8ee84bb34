// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// A Table owns one MoonSharp table. All tables live in one process-wide MoonSharp Script, so they
// exist before any State; each MoonSharp table maps back to its Table (or subclass) instance.
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using MoonSharp.Interpreter;
using MTable = MoonSharp.Interpreter.Table;

namespace Henchmen.Lua
{
	public class Table : IEnumerable<KeyValuePair<Value, Value>>
	{
		internal static readonly Script Vm = new Script(CoreModules.None)
		{
			Options = { ColonOperatorClrCallbackBehaviour = ColonOperatorBehaviour.TreatAsColon }
		};
		static readonly ConditionalWeakTable<MTable, Table> owners = new ConditionalWeakTable<MTable, Table>();

		internal readonly MTable M;
		int arrayCapacity, nodeCapacity;

		public Table() : this(0, 0)
		{
		}

		public Table(int arrayCapacity, int nodeCapacity)
		{
			M = new MTable(Vm);
			owners.Add(M, this);
			Clear(arrayCapacity, nodeCapacity);
		}

		Table(MTable m)
		{
			M = m;
		}

		/// <summary>The Table for a MoonSharp table; tables made by Lua come back as plain Table.</summary>
		internal static Table Wrap(MTable m)
		{
			return owners.GetValue(m, x => new Table(x));
		}

		/// <summary>Raw get and set; a missing key reads as nil, and setting nil removes the key.
		/// A C# __index yields exactly one value, as an index expression does: no result reads as nil.</summary>
		public Value this[Value key]
		{
			get { return new Value(M.RawGet(key.Dyn)); }
			set
			{
				var v = value.Dyn;
				if (v.Type == DataType.ClrFunction && key.Dyn.String == "__index")
				{
					var index = v.Callback;
					v = DynValue.NewCallback((c, args) => {
						var result = index.Invoke(c, args.GetArray());
						return result.Type == DataType.Void ? DynValue.Nil : result;
					});
				}
				M.Set(key.Dyn, v);
			}
		}

		public void Add(Value key, Value value)
		{
			this[key] = value;
		}

		public bool ContainsKey(Value key)
		{
			return this[key].IsNotNil;
		}

		public bool TryGetValue(Value key, out Value value)
		{
			value = this[key];
			return value.IsNotNil;
		}

		public Table Metatable
		{
			get { return M.MetaTable == null ? null : Wrap(M.MetaTable); }
			set { M.MetaTable = value == null ? null : value.M; }
		}

		public int ArrayCapacity { get { return arrayCapacity; } }
		public int NodeCapacity { get { return nodeCapacity; } }

		public void Clear()
		{
			M.Clear();
		}

		public void Clear(int arrayCapacity, int nodeCapacity)
		{
			M.Clear();
			this.arrayCapacity = arrayCapacity;
			this.nodeCapacity = nodeCapacity;
		}

		public IEnumerator<KeyValuePair<Value, Value>> GetEnumerator()
		{
			foreach (var pair in M.Pairs)
			{
				if (!pair.Value.IsNil())
					yield return new KeyValuePair<Value, Value>(new Value(pair.Key), new Value(pair.Value));
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
