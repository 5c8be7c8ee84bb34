// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// Each library is MoonSharp's own, written into the given globals table.
using MoonSharp.Interpreter;

namespace Henchmen.Lua.Libs
{
	public static class BaseLib
	{
		public static readonly LString Name_Print = "print";

		public static void SetBaseMethods(Table globals)
		{
			globals.M.RegisterCoreModules(CoreModules.Basic | CoreModules.GlobalConsts | CoreModules.TableIterators
				| CoreModules.Metatables | CoreModules.ErrorHandling);
		}
	}

	public static class MathLib
	{
		public static readonly LString Name_Random = "random";
		public static readonly LString Name_RandSeed = "randomseed";

		public static void SetMathMethods(Table globals)
		{
			globals.M.RegisterCoreModules(CoreModules.Math);
		}
	}

	public static class TableLib
	{
		public static void SetTableMethods(Table globals)
		{
			globals.M.RegisterCoreModules(CoreModules.Table);
		}
	}

	public static class StringLib
	{
		public static void SetStringMethods(Table globals)
		{
			globals.M.RegisterCoreModules(CoreModules.String);
		}
	}
}
