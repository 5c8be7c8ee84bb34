using System;
using System.IO;
using System.Text;
using Cobalt.Render;
using Henchmen.Lua;
using Sce.PlayStation.Core;

namespace Cobalt
{
    public static class Helpers
    {
        /// <summary>
        /// True if str holds subst at index. A str too short gives false, and an empty subst
        /// matches.
        /// </summary>
        public static bool SubstringEquals(string str, int index, string subst)
        {
            if (str == null) throw new ArgumentNullException("str");
            if (subst == null) throw new ArgumentNullException("subst");
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            if (str.Length - index < subst.Length)
                return false;
            for (var i = 0; i < subst.Length; ++i)
                if (str[index + i] != subst[i])
                    return false;
            return true;
        }

        private static readonly string HexChars = "0123456789ABCDEF";

        /// <summary>
        /// Percent-escapes every byte but letters, digits and - . _ ~, in upper-case hex; a space
        /// byte 0x20 becomes "%20".
        /// </summary>
        public static string UrlEncode(byte[] data)
        {
            if (data == null)
                throw new ArgumentNullException("data");
            var buf = new StringBuilder(data.Length * 2);
            foreach (var c in data)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')
                    || c == '-' || c == '.' || c == '_' || c == '~')
                    buf.Append((char)c);
                else
                    buf.Append('%').Append(HexChars[c >> 4]).Append(HexChars[c & 0xf]);
            }
            return buf.ToString();
        }

        /// <summary>
        /// Length of the full mip chain, base level included: 256x64 gives 9, 1x1 gives 1.
        /// </summary>
        public static int CountMips(int width, int height)
        {
            var mips = 1;
            while (width > 1 || height > 1)
            {
                width = Math.Max(width >> 1, 1);
                height = Math.Max(height >> 1, 1);
                ++mips;
            }
            return mips;
        }

        /// <summary>
        /// Looks the name up by its UTF-8 bytes, so no UTF-16 string is built. No name (nil or
        /// empty) finds nothing.
        /// </summary>
        public static Sprite FindSprite(SpriteSet sprSet, LString name)
        {
            byte[] data;
            int off, len;
            name.UnsafeGetDataBuffer(out data, out off, out len);
            return len == 0 ? null : sprSet.FindSprite(data, off, len);
        }

        public static FlipBook FindFlipBook(SpriteSet sprSet, LString name)
        {
            byte[] data;
            int off, len;
            name.UnsafeGetDataBuffer(out data, out off, out len);
            return len == 0 ? null : sprSet.FindFlipBook(data, off, len);
        }

        /// <summary>
        /// Wraps num into [0, denom), since animation times may not be negative. A zero denom (an
        /// empty animation) gives zero.
        /// </summary>
        public static TimeSpan Mod(TimeSpan num, TimeSpan denom)
        {
            if (denom.Ticks == 0)
                return TimeSpan.Zero;
            long ticks = num.Ticks % denom.Ticks;
            return new TimeSpan(ticks < 0 ? ticks + denom.Ticks : ticks);
        }

        /// <summary>
        /// Channels act as 0..1 fractions: 128 * 255 / 255 stays 128, 128 * 128 / 255 gives 64.
        /// </summary>
        public static Rgba MulRgba(Rgba a, Rgba b)
        {
            return new Rgba(a.R * b.R / 255, a.G * b.G / 255, a.B * b.B / 255, a.A * b.A / 255);
        }

        /// <summary>
        /// Premultiplies colour by alpha and keeps alpha; R 200 at A 128 becomes 100.
        /// </summary>
        public static Rgba RgbaToPRgba(Rgba cl)
        {
            return new Rgba(cl.R * cl.A / 255, cl.G * cl.A / 255, cl.B * cl.A / 255, cl.A);
        }

        /// <summary>
        /// Writes a non-negative Int32 in the CLR's 7-bit encoding: low seven bits first, the high
        /// bit marking that more follow; 300 is written as 0xAC 0x02.
        /// </summary>
        public static void WriteCInt(BinaryWriter writer, int value)
        {
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            var v = (uint)value;
            while (v >= 0x80)
            {
                writer.Write((byte)(v | 0x80));
                v >>= 7;
            }
            writer.Write((byte)v);
        }

        /// <summary>
        /// Reads what WriteCInt writes. Five bytes at most cover 32 bits; a sixth is corrupt data.
        /// </summary>
        public static int ReadCInt(BinaryReader reader)
        {
            var ret = 0;
            for (var shift = 0; ; shift += 7)
            {
                if (shift >= 32)
                    throw new FormatException("Invalid or corrupt data.");
                uint b = reader.ReadByte();
                ret |= (int)((b & 0x7F) << shift);
                if ((b & 0x80) == 0)
                    return ret;
            }
        }
    }
}
