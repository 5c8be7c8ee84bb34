/*
 * Holds a SHA-1 digest as a plain value that can be built from bytes, turned back into bytes, hex
 * or URL-encoded text, and compared. The Compute overloads hash a stream or a byte range with the
 * platform SHA1 provider. They hand the 20-byte result to the array constructor, which packs it
 * word by word with PackPart. ToArray and ToHex undo that packing in the same order, so bytes read
 * in come back out unchanged. Equality compares all five words.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Cobalt.Base
{
  /// <summary>
  /// Stores the 20 digest bytes as five big-endian words A to E.
  /// </summary>
  [Serializable]
  public struct Sha1Hash
  {
    public const int Size = 20;

    public uint A;
    public uint B;
    public uint C;
    public uint D;
    public uint E;

    public Sha1Hash(byte[] hash)
      : this(hash, 0)
    {
      // The delegated constructor runs first, so a null array still throws ArgumentNullException
      // from there. This check only adds that the length must be exactly 20.
      if (hash.Length != Size)
      {
        throw new ArgumentException("hash is not 20 bytes long");
      }
    }

    /// <summary>
    /// Reads the 20 bytes that start at index and ignores any bytes after them, so a longer buffer
    /// is accepted here, unlike with the one-argument constructor.
    /// </summary>
    public Sha1Hash(byte[] hash, int index)
    {
      if (hash == null)
      {
        throw new ArgumentNullException("hash");
      }
      if (index < 0)
      {
        throw new ArgumentOutOfRangeException("index");
      }
      // Comparing the remaining length avoids computing index + Size, which could overflow. With a
      // 24-byte array, index 4 leaves 20 and passes, while index 5 leaves 19 and throws.
      if (hash.Length - index < Size)
      {
        throw new ArgumentOutOfRangeException(Size.ToString());
      }

      this.A = PackPart(hash, index);
      this.B = PackPart(hash, index + 4);
      this.C = PackPart(hash, index + 8);
      this.D = PackPart(hash, index + 12);
      this.E = PackPart(hash, index + 16);
    }

    static uint PackPart(byte[] hash, int index)
    {
      // Big-endian packing, so bytes 01 02 03 04 become 0x01020304.
      return (((uint)hash[index] << 24) | ((uint)hash[index + 1] << 16) | ((uint)hash[index + 2] << 8) | hash[index + 3]);
    }

    public byte[] ToArray()
    {
      byte[] hash = new byte[Size];
      UnpackPart(this.A, hash, 0);
      UnpackPart(this.B, hash, 4);
      UnpackPart(this.C, hash, 8);
      UnpackPart(this.D, hash, 12);
      UnpackPart(this.E, hash, 16);

      return hash;
    }

    /// <summary>
    /// Inverse of PackPart: 0x01020304 at index 0 writes 01 02 03 04, with each cast keeping only
    /// the low 8 bits of its shift.
    /// </summary>
    static void UnpackPart(uint part, byte[] dest, int index)
    {
      dest[index]   = (byte)(part >> 24);
      dest[index + 1] = (byte)(part >> 16);
      dest[index + 2] = (byte)(part >> 8);
      dest[index + 3] = (byte)part;
    }

    public string ToUrlEncodedBytes()
    {
      return Helpers.UrlEncode(this.ToArray());
    }

    public string ToHex()
    {
      // Produces 40 uppercase hex digits in byte order, 8 per word.
      char[] hex = new char[2 * 4 * 5];
      PartToHex(A, hex, 0);
      PartToHex(B, hex, 8);
      PartToHex(C, hex, 16);
      PartToHex(D, hex, 24);
      PartToHex(E, hex, 32);

      return new string(hex);
    }

    /// <summary>
    /// Emits the word's nibbles from the top down: i = 0 shifts by 28 and i = 7 by 0, so 0x0A1B2C3D
    /// becomes "0A1B2C3D".
    /// </summary>
    static void PartToHex(uint part, char[] dst, int index)
    {
      for (int i = 0; i < 8; ++i)
      {
        uint nibble = (part >> (28 - (i * 4))) & 0xf;
        dst[index + i] = HexTable[(int)nibble];
      }
    }

    const string HexTable = "0123456789ABCDEF";

    public static bool operator==(Sha1Hash a, Sha1Hash b)
    {
      return a.A == b.A && a.B == b.B && a.C == b.C && a.D == b.D && a.E == b.E;
    }
    public static bool operator!=(Sha1Hash a, Sha1Hash b)
    {
      return !(a==b);
    }
    public bool        Equals(Sha1Hash other)
    {
      return (A == other.A && B == other.B && C == other.C && D == other.D && E == other.E);
    }
    public override bool Equals(object obj)
    {
      return ((obj is Sha1Hash) && Equals((Sha1Hash)obj));
    }
    /// <summary>
    /// XOR of the five words, so digests whose words are merely reordered share a hash code; Equals
    /// still tells them apart.
    /// </summary>
    public override int  GetHashCode()
    {
      return (int)(A ^ B ^ C ^ D ^ E);
    }
    public override string ToString()
    {
      return ToHex();
    }

    /// <summary>
    /// Hashes from the stream's current position to its end; the provider is disposed once the
    /// digest has been read.
    /// </summary>
    public static Sha1Hash Compute(Stream data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      using (var sha1 = new SHA1CryptoServiceProvider())
      {
        byte[]  hash = sha1.ComputeHash(data);
        return new Sha1Hash(hash);
      }
    }

    public static Sha1Hash Compute(byte[] data, int index, int count)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }
      if (index < 0)
      {
        throw new ArgumentOutOfRangeException("index");
      }
      if (count < 0)
      {
        throw new ArgumentOutOfRangeException("count");
      }
      // An index past the end makes the left side negative, so this throws for any count. Count 0
      // at index data.Length is allowed and hashes nothing.
      if ((data.Length - index) < count)
      {
        throw new ArgumentOutOfRangeException("count");
      }

      using (var sha1 = new SHA1CryptoServiceProvider())
      {
        byte[]  hash = sha1.ComputeHash(data, index, count);
        return new Sha1Hash(hash);
      }
    }

    public static Sha1Hash Compute(byte[] data)
    {
      if (data == null)
      {
        throw new ArgumentNullException("data");
      }

      // An empty array is valid and hashes zero bytes.
      return Compute(data, 0, data.Length);
    }
  }
}
