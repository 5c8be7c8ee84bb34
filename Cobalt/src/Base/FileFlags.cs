/*
 * Bit flags passed when opening files, as LuaBinding does with None.
 */
using System;

namespace Cobalt.Base
{
	[Flags]
	public enum FileFlags
	{
		None = 0,
		SequentialScan = 1
	}
}
