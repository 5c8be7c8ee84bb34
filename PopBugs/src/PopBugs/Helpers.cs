/*
 * Small static helpers shared across the game: disposal, string and LString comparison,
 * percent-encoding, deep-copying Lua values, mip counting, sprite lookup by raw UTF-8 name,
 * TimeSpan remainder, float bit reinterpretation, byte-color math and the 7-bit variable-length
 * integer format. Most helpers stand alone; UrlEncodeASCII delegates to UrlEncode, and the public
 * DeepCopyValue starts the recursive overload with an empty copy map.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Cobalt;
using Cobalt.Base;
using Cobalt.Render;
using Henchmen.Lua;
using Sce.PlayStation.Core;

namespace PopBugs {
    static class Helpers {
        /// <summary>
        /// The reference is reset to default even when the object is not disposable.
        /// </summary>
        public static void DisposeAndClear<T>(ref T obj) {
            var disp = obj as IDisposable;
            if (disp != null)
                disp.Dispose();
            obj = default(T);
        }

        /// <summary>
        /// Determines whether this string has the specified string in a substring.
        /// </summary>
        public static bool SubstringEquals(this string str, int index, string subst) {
            if (str == null) throw new ArgumentNullException("str");
            if (subst == null) throw new ArgumentNullException("subst");
            if (index < 0) throw new ArgumentOutOfRangeException("index");
            // Also covers an index past the end: for a 5-character string, index 5 with an empty
            // subst returns true, while index 6 returns false.
            if (str.Length - index < subst.Length)
                return false;
            for (var i = 0; i < subst.Length; ++i)
                if (str[index + i] != subst[i])
                    return false;
            return true;
        }

        /// <summary>
        /// Determines whether this <see cref="LString"/> is equal to
        /// this .NET string.
        /// </summary>
        public static bool Equals(this LString lStr, string str) {
            // Nil matches only null and empty matches only empty; otherwise the raw UTF-8 bytes
            // are compared with the UTF-16 string without converting either one.
            if (lStr.IsNil)
                return str == null;
            else if (str == null)
                return false;
            if (lStr.Length == 0)
                return str.Length == 0;
            byte[] lutf;
            int off, len;
            lStr.UnsafeGetDataBuffer(out lutf, out off, out len);
            return Utf8.Equals(lutf, off, len, str, 0, str.Length);
        }

        private static readonly string HexChars = "0123456789ABCDEF";

        /// <summary>
        /// Letters, digits and - . _ ~ pass through, and every other byte becomes %XX in uppercase
        /// hex; a space gives "%20" and '/' (0x2F) gives "%2F".
        /// </summary>
        public static string UrlEncode(byte[] data) {
            if (data == null)
                throw new ArgumentNullException("data");
            var buf = new StringBuilder(data.Length * 2);
            foreach (var c in data) {
                // True means the byte must be percent-escaped; letters, digits and - . _ ~ set it
                // false and pass through as-is.
                var mustEscape = true;
                if ((c >= 0x41 && c <= 0x5A) || // A-Z
                    (c >= 0x61 && c <= 0x7A) || // a-z
                    (c >= 0x30 && c <= 0x39)) // 0-9
                    mustEscape = false;
                else
                    switch ((char) c) {
                        case '-':
                        case '.':
                        case '_':
                        case '~':
                            mustEscape = false;
                            break;
                        default:
                            break;
                    }
                if (mustEscape) {
                    buf.Append('%');
                    buf.Append(HexChars[c >> 4]);
                    buf.Append(HexChars[c & 0xf]);
                } else
                    buf.Append((char) c);
            }
            return buf.ToString();
        }

        public static string UrlEncodeASCII(string data) {
            // Encoding.ASCII replaces characters outside ASCII with '?' before encoding.
            return UrlEncode(Encoding.ASCII.GetBytes(data));
        }

        /// <summary>
        /// The copy map is created only when the first table is met, so copying plain values
        /// allocates nothing.
        /// </summary>
        public static Value DeepCopyValue(Value val) {
            Table objCopies = null;
            return DeepCopyValue(val, ref objCopies);
        }

        [StructLayout(LayoutKind.Explicit)]
        struct FIUnion {
            [FieldOffset(0)]
            public uint I;
            [FieldOffset(0)]
            public float F;
        }

        /// <summary>
        /// Tables already copied are looked up in objCopies, so shared or cyclic references stay
        /// shared in the copy instead of being duplicated.
        /// </summary>
        private static Value DeepCopyValue(Value val, ref Table objCopies) {
            switch (val.ValueType) {
                case LValueType.Nil:
                case LValueType.Boolean:
                case LValueType.Number:
                case LValueType.String:
                    // Strings are returned as they are rather than duplicated.
                    return val;
                case LValueType.Table:
                    // This is the slow path.
                    var origTable = (Table) val;
                    if (origTable.Metatable != null)
                        throw new ArgumentException(
                            "Tables with metatables are not supported.");
                    if (objCopies == null)
                        objCopies = new Table();
                    Value copyV;
                    if (!objCopies.TryGetValue(val, out copyV)) {
                        var copyTable = new Table(
                            origTable.ArrayCapacity,
                            origTable.NodeCapacity);
                        copyV = copyTable;
                        // The copy is registered before its contents are copied, so a table that
                        // contains itself resolves to the unfinished copy instead of recursing
                        // forever.
                        objCopies.Add(val, copyV);
                        foreach (var pair in origTable) {
                            var k = DeepCopyValue(pair.Key, ref objCopies);
                            var v = DeepCopyValue(pair.Value, ref objCopies);
                            copyTable.Add(k, v);
                        }
                    }
                    return copyV;
                // Functions and any other value types throw.
                default:
                    throw new ArgumentException("Only nil, bool, string, " +
                                                "and table types containing only those values " +
                                                "are supported.");
            }
        }

        /// <summary>
        /// Counts halvings down to 1x1, not including the base level: 256x64 gives 128x32, 64x16,
        /// 32x8, 16x4, 8x2, 4x1, 2x1, 1x1, so 8.
        /// </summary>
        public static int CountMips(int width, int height) {
            var mips = 0;
            while (width > 1 || height > 1) {
                width = Math.Max(width >> 1, 1);
                height = Math.Max(height >> 1, 1);
                ++mips;
            }
            return mips;
        }

        /// <summary>
        /// Finds a sprite given its name stored as a <see cref="LString"/>.
        /// Avoids the need to convert it to UTF-16.
        /// </summary>
        public static Sprite FindSprite(this SpriteSet sprSet, LString name) {
            byte[] data;
            int off, len;
            // The name's internal UTF-8 buffer is passed straight to the lookup, so no temporary
            // string is built.
            name.UnsafeGetDataBuffer(out data, out off, out len);
            return sprSet.FindSprite(data, off, len);
        }

        public static FlipBook FindFlipBook(this SpriteSet sprSet, LString name) {
            byte[] data;
            int off, len;
            name.UnsafeGetDataBuffer(out data, out off, out len);
            return sprSet.FindFlipBook(data, off, len);
        }

        /// <summary>
        /// The result takes the sign of num, and a zero denom throws DivideByZeroException.
        /// </summary>
        public static TimeSpan Mod(this TimeSpan num, TimeSpan denom) {
            return new TimeSpan(num.Ticks % denom.Ticks);
        }

        /// <summary>
        /// The overlapping fields reinterpret the bits without any numeric conversion; 0x3F800000
        /// gives 1.0f.
        /// </summary>
        public static float UInt32ToFloat(uint v) {
            FIUnion u;
            u = new FIUnion();
            u.I = v;
            return u.F;
        }

        public static Rgba MulRgba(Rgba a, Rgba b) {
            Rgba c;
            // Each channel is scaled as a fraction of 255: 255×255/255 = 255 and 128×128/255 = 64,
            // rounding down.
            c.R = (byte) (a.R * b.R / 255);
            c.G = (byte) (a.G * b.G / 255);
            c.B = (byte) (a.B * b.B / 255);
            c.A = (byte) (a.A * b.A / 255);
            return c;
        }

        /// <summary>
        /// Only RGB is scaled by alpha and alpha itself is kept; R=200 with A=128 gives R=100.
        /// </summary>
        public static Rgba RgbaToPRgba(Rgba cl) {
            cl.R = (byte) (cl.R * cl.A / 255);
            cl.G = (byte) (cl.G * cl.A / 255);
            cl.B = (byte) (cl.B * cl.A / 255);
            return cl;
        }

        /// <summary>
        /// Write a C# Int32 using a varied-length encoding (compatible with the
        /// CLR's 7-bit encoding).
        /// </summary>
        public static void WriteCInt(this BinaryWriter writer, int value) {
            // Writes seven bits at a time, lowest bits first, with the high bit marking that
            // another byte follows; 300 (0x12C) is written as 0xAC, 0x02.
            if (value < 0)
                throw new ArgumentOutOfRangeException("value");
            var v = (uint) value;
            while (v >= (1 << 7)) {
                writer.Write((byte) (v | (1 << 7)));
                v >>= 7;
            }
            writer.Write((byte) v);
        }

        /// <summary>
        /// Read a C# integer using a varied-length encoding (compatible with the
        /// CLR's 7-bit encoding).
        /// </summary>
        public static int ReadCInt(this BinaryReader reader) {
            // Reads at most five bytes (shifts 0 to 28) and throws on a sixth; 0xAC, 0x02 decodes
            // as 44 + (2 << 7) = 300.
            var ret = 0;
            uint b;
            for (var shift = 0; ; shift += 7) {
                const string eFormat = "Invalid or corrupt data.";
                if (shift >= 32)
                    throw new FormatException(eFormat);
                b = reader.ReadByte();
                ret |= (int) ((b & 0x7F) << shift);
                if ((b & (1 << 7)) == 0)
                    break;
            }
            return ret;
        }

        public static int Clamp(int val, int min, int max) {
            if (val < min) return min;
            if (val > max) return max;
            return val;
        }
    }
}
