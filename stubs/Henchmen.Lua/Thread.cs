// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// The value stack with its call frames is kept here: every operation acts on the innermost frame,
// index 1 is its first value and negative indices count from its top. Calls run in MoonSharp.
using System.Collections.Generic;
using System.IO;
using MoonSharp.Interpreter;

namespace Henchmen.Lua
{
	public class Thread
	{
		/// <summary>The thread whose call is running; C# callbacks called from Lua get it.</summary>
		static Thread running;
		static readonly DynValue indexer = Table.Vm.LoadString("local t, k = ... return t[k]");

		readonly List<Value> stack = new List<Value>();
		int frameBase;

		internal Thread()
		{
		}

		int Position(int index)
		{
			return index > 0 ? frameBase + index - 1 : stack.Count + index;
		}

		public Value this[int index]
		{
			get
			{
				int i = Position(index);
				return i >= frameBase && i < stack.Count ? stack[i] : Value.Nil;
			}
			set { stack[Position(index)] = value; }
		}

		public int StackTop
		{
			get { return stack.Count - frameBase; }
			set
			{
				int count = frameBase + value;
				if (count < stack.Count)
					stack.RemoveRange(count, stack.Count - count);
				while (stack.Count < count)
					stack.Add(Value.Nil);
			}
		}

		/// <summary>Replaces the whole frame with the values and returns their count.</summary>
		public int SetStack(params Value[] values)
		{
			StackTop = 0;
			stack.AddRange(values);
			return values.Length;
		}

		public int SetReturnValues(params Value[] values)
		{
			return SetStack(values);
		}

		public int SetNilReturnValue()
		{
			return SetStack(Value.Nil);
		}

		public void Push(Value value)
		{
			stack.Add(value);
		}

		public void Pop(int count)
		{
			StackTop -= count;
		}

		public void Insert(int index, Value value)
		{
			stack.Insert(Position(index), value);
		}

		public void Remove(int index)
		{
			stack.RemoveAt(Position(index));
		}

		/// <summary>The values from index first to index last, both included.</summary>
		public Value[] GetStackElements(int first, int last)
		{
			var values = new Value[System.Math.Max(last - first + 1, 0)];
			for (int i = 0; i < values.Length; i++)
				values[i] = this[first + i];
			return values;
		}

		/// <summary>Like lua_call: calls the function below the top numArgs values and leaves numResults results (-1: all).</summary>
		public void Call(int numArgs, int numResults)
		{
			int fn = stack.Count - numArgs - 1;
			Value function = stack[fn];
			stack.RemoveAt(fn);
			Call(function.Dyn, numArgs, numResults);
		}

		/// <summary>Calls fn with the top numArgs values and leaves numResults results in their place (-1: all).</summary>
		public void Call(Callable fn, int numArgs = 0, int numResults = 0)
		{
			Call(fn.D ?? DynValue.Nil, numArgs, numResults);
		}

		void Call(DynValue fn, int numArgs, int numResults)
		{
			var args = new DynValue[numArgs];
			for (int i = 0; i < numArgs; i++)
				args[i] = stack[stack.Count - numArgs + i].Dyn;
			stack.RemoveRange(stack.Count - numArgs, numArgs);
			DynValue result = Run(fn, args);
			var results = result.Type == DataType.Tuple ? result.Tuple : result.Type == DataType.Void ? new DynValue[0] : new[] { result };
			if (numResults < 0)
				numResults = results.Length;
			for (int i = 0; i < numResults; i++)
				stack.Add(i < results.Length ? new Value(results[i]) : Value.Nil);
		}

		DynValue Run(DynValue fn, params DynValue[] args)
		{
			var outer = running;
			running = this;
			try
			{
				return Table.Vm.Call(fn, args);
			}
			catch (ScriptRuntimeException e) when (e.InnerException != null && !(e.InnerException is InterpreterException))
			{
				// A C# callback's exception that no pcall caught comes out as itself.
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(e.InnerException);
				throw;
			}
			finally
			{
				running = outer;
			}
		}

		/// <summary>Reads table[key] as Lua code would, through metatables.</summary>
		public Value GetTable(Value table, Value key)
		{
			return new Value(Run(indexer, table.Dyn, key.Dyn).ToScalar());
		}

		/// <summary>Turns a number into its string form, as tostring would; other values stay.</summary>
		public void ConvertToString(ref Value value)
		{
			if (value.IsNumber)
				value = value.ToLString();
		}

		/// <summary>Runs a C# callback called from Lua in a new frame holding its arguments; its results are the top values it reports.</summary>
		internal static DynValue Invoke(UserCallback callback, CallbackArguments args)
		{
			var l = running;
			int outerBase = l.frameBase;
			l.frameBase = l.stack.Count;
			try
			{
				for (int i = 0; i < args.Count; i++)
					l.stack.Add(new Value(args[i]));
				int count = callback(l);
				var results = new DynValue[count];
				for (int i = 0; i < count; i++)
					results[i] = l.stack[l.stack.Count - count + i].Dyn;
				return count == 0 ? DynValue.Void : count == 1 ? results[0] : DynValue.NewTuple(results);
			}
			catch (System.Exception e) when (!(e is InterpreterException))
			{
				// Raised as a Lua error with the bare message, so that pcall catches it.
				throw new ScriptRuntimeException(e) { DoNotDecorateMessage = true };
			}
			finally
			{
				l.stack.RemoveRange(l.frameBase, l.stack.Count - l.frameBase);
				l.frameBase = outerBase;
			}
		}
	}

	public class State : Thread
	{
		/// <summary>The given table becomes the globals (_ENV) of every chunk this state loads.</summary>
		public State(Table globals)
		{
			Globals = globals;
		}

		public Table Globals { get; private set; }

		public Function LoadFunction(Stream source)
		{
			return source == null ? null : Function.Load(source, Globals);
		}
	}
}
