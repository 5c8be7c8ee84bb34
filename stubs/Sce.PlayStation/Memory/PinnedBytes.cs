// Stand-in for the PlayStation Mobile SDK: Sce.PlayStation.Core.Memory; here only the byte copy the stand-in's vertex buffers use.
using System;
using System.Runtime.InteropServices;

namespace Sce.PlayStation.Core.Memory
{
    internal static class PinnedBytes
    {
        /// <summary>
        /// The bytes of an array of blittable elements, as they lie in memory.
        /// </summary>
        internal static byte[] Of(Array array)
        {
            var bytes = new byte[Marshal.SizeOf(array.GetType().GetElementType()) * array.Length];
            GCHandle handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try {
                Marshal.Copy(handle.AddrOfPinnedObject(), bytes, 0, bytes.Length);
            } finally {
                handle.Free();
            }
            return bytes;
        }
    }
}
