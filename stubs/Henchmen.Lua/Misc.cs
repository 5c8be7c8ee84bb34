// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
namespace Henchmen.Lua
{
	/// <summary>Thrown when an operation gets an operand in the wrong state.</summary>
	public class InvalidOperandException : System.Exception
	{
		public InvalidOperandException(string message) : base(message)
		{
		}
	}

	public interface IHasMetatable
	{
		Table Metatable { get; }
	}

	public enum LValueType
	{
		Nil,
		Bool,
		Boolean = Bool,
		Number,
		String,
		Table,
		Function,
		UserData
	}

	public static class Literals
	{
		public static readonly LString TagMethod_Index = "__index";
	}

	public static class MetatableHelpers
	{
		/// <summary>The metatable of a table, or the one an IHasMetatable userdata supplies; otherwise null.</summary>
		public static Table GetMetatable(Value value)
		{
			var table = value.ToTable();
			if (table != null)
				return table.Metatable;
			var owner = value.ToUserData() as IHasMetatable;
			return owner == null ? null : owner.Metatable;
		}
	}
}
