// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// Functions are MoonSharp closures compiled from Lua source; C# callbacks become MoonSharp callbacks.
using System.IO;
using System.Text;
using MoonSharp.Interpreter;

namespace Henchmen.Lua
{
	/// <summary>A C# function callable from Lua. It returns how many values at the top of its frame are its results.</summary>
	public delegate int UserCallback(Thread l);

	public class Function
	{
		internal readonly DynValue D;

		Function(DynValue d)
		{
			D = d;
		}

		/// <summary>Compiles a chunk of Lua source whose globals are the given table. Syntax errors throw.</summary>
		public static Function Load(Stream source, Table globals)
		{
			var bytes = new MemoryStream();
			source.CopyTo(bytes);
			return new Function(Table.Vm.LoadString(Encoding.Latin1.GetString(bytes.ToArray()), globals.M));
		}

		public static void Optimize(Function function)
		{
		}
	}

	/// <summary>A Lua or C# function, or nil.</summary>
	public struct Callable
	{
		internal readonly DynValue D;

		internal Callable(DynValue d)
		{
			D = d;
		}

		public bool IsNil { get { return D == null; } }
		public bool IsNotNil { get { return D != null; } }

		public static implicit operator Callable(UserCallback callback)
		{
			return new Callable(DynValue.NewCallback((context, args) => Thread.Invoke(callback, args)));
		}

		public static implicit operator Callable(Function function)
		{
			return new Callable(function == null ? null : function.D);
		}
	}
}
