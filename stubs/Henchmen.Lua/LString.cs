// Stand-in for the Lua VM imported as Henchmen.Lua: the language itself is handed to MoonSharp.
// An LString is an immutable byte string (UTF-8 for text); the default value is the nil string.
// Inside MoonSharp each byte is one char (Latin-1), so bytes pass through Lua unchanged.
using System;
using System.Text;

namespace Henchmen.Lua
{
	public struct LString : IEquatable<LString>
	{
		readonly byte[] data;

		// Adopts the array without copying; the bool only tells this constructor apart.
		LString(byte[] data, bool adopt)
		{
			this.data = data;
		}

		public LString(byte[] data) : this(data, 0, data.Length)
		{
		}

		public LString(byte[] data, int offset, int length)
		{
			this.data = new byte[length];
			Array.Copy(data, offset, this.data, 0, length);
		}

		public static readonly LString Empty = new LString(new byte[0], true);

		/// <summary>The caller fills exactly length bytes from offset, then hands the array to FinishBuffer.</summary>
		public static byte[] AllocBuffer(int length, out int offset)
		{
			offset = 0;
			return new byte[length];
		}

		public static LString FinishBuffer(byte[] buffer)
		{
			return new LString(buffer, true);
		}

		public bool IsNil { get { return data == null; } }
		public bool IsNotNil { get { return data != null; } }
		public int Length { get { return data == null ? 0 : data.Length; } }
		public byte this[int index] { get { return data[index]; } }

		public void UnsafeGetDataBuffer(out byte[] buf, out int offset, out int length)
		{
			buf = data ?? new byte[0];
			offset = 0;
			length = buf.Length;
		}

		public void CopyTo(byte[] dest, int destIndex)
		{
			data.CopyTo(dest, destIndex);
		}

		public int IndexOf(LString value)
		{
			return data.AsSpan().IndexOf(value.data);
		}

		public bool Equals(LString other)
		{
			return data == null ? other.data == null : other.data != null && data.AsSpan().SequenceEqual(other.data);
		}

		public override bool Equals(object obj)
		{
			return obj is LString && Equals((LString)obj);
		}

		public override int GetHashCode()
		{
			var hash = new HashCode();
			hash.AddBytes(data);
			return hash.ToHashCode();
		}

		public override string ToString()
		{
			return data == null ? null : Encoding.UTF8.GetString(data);
		}

		public static bool operator ==(LString a, LString b) { return a.Equals(b); }
		public static bool operator !=(LString a, LString b) { return !a.Equals(b); }

		public static implicit operator LString(string s)
		{
			return new LString(s == null ? null : Encoding.UTF8.GetBytes(s), true);
		}

		internal string ToLua() { return Encoding.Latin1.GetString(data); }

		internal static LString FromLua(string s)
		{
			return new LString(s == null ? null : Encoding.Latin1.GetBytes(s), true);
		}
	}
}
