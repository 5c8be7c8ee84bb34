/*
 * Two 8-byte structs of four ushort fields, laid out in declared order for interop.
 */
using System.Runtime.InteropServices;

namespace Cobalt.Render
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct RcU16
	{
		public ushort X, Y, Width, Height;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct SpriteVert
	{
		public ushort X, Y;
		public ushort U, V;
	}
}
