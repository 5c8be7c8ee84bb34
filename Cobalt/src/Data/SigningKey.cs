/*
 * Holds RSA key parameters and reads them from a binary format whose magic tells a full private
 * key from a public one. Both forms start with a version, modulus and exponent bit counts and
 * their bytes; full keys append six length-prefixed blobs. PublicKeyEquals compares only modulus
 * and exponent, so a private key matches its public counterpart.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;

namespace Cobalt.Data
{
	public class SigningKey
	{
		public const int FullKeyMagic = 0x436B6579;
		public const int PublicKeyMagic = 0x434B4559;
		public const int Version = 1;

		public SigningKey(RSAParameters keyData)
		{
			KeyData = keyData;
		}

		public RSAParameters KeyData { get; set; }

		/// <summary>
		/// Only a full key file sets P, so this separates loaded private keys from public ones.
		/// </summary>
		public bool HasPrivateData { get { return KeyData.P != null; } }
		/// <summary>
		/// Returns a new array each call, so callers cannot alter the list others see.
		/// </summary>
		public static int[] ValidKeySizes { get { return new[] { 512, 1024, 2048, 4096 }; } }

		/// <summary>
		/// Loads a signing key from a serialized file. The key can be a private key or a public key.
		/// </summary>
		/// <param name="stream">Stream to read the signing key from.</param>
		/// <returns>The key loaded from the file.</returns>
		public static SigningKey Load(Stream stream)
		{
			if (stream == null) throw new ArgumentNullException("stream");

			var reader = new BinaryReader(stream);
			int magic = reader.ReadInt32();
			if (magic != FullKeyMagic && magic != PublicKeyMagic) throw new InvalidDataException();
			int version = reader.ReadInt32();
			if (version != Version) throw new InvalidDataException();

			var mod = new RSAParameters();
			int numModBits = reader.ReadInt32();
			int numExpBits = reader.ReadInt32();
			mod.Modulus = reader.ReadBytes((numModBits + 7) / 8);
			mod.Exponent = reader.ReadBytes((numExpBits + 7) / 8);

			// Order matters: P, Q, DP, DQ, InverseQ and D are read exactly as the full-key format
			// stores them.
			if (magic == FullKeyMagic)
			{
				mod.P = ReadBlob(reader);
				mod.Q = ReadBlob(reader);
				mod.DP = ReadBlob(reader);
				mod.DQ = ReadBlob(reader);
				mod.InverseQ = ReadBlob(reader);
				mod.D = ReadBlob(reader);
			}
			return new SigningKey(mod);
		}

		/// <summary>
		/// Loads a signing key from a serialized file. The key can be a private key or a public key.
		/// </summary>
		/// <param name="path">Path of the file containing key data.</param>
		/// <returns>The key loaded from the file.</returns>
		public static SigningKey Load(string path)
		{
			using (var fs = File.OpenRead(path)) return Load(fs);
		}

		static byte[] ReadBlob(BinaryReader reader)
		{
			int length = reader.ReadInt32();
			return reader.ReadBytes(length);
		}

		/// <summary>
		/// Throws InvalidOperationException when this key lacks modulus or exponent, and
		/// ArgumentException when the other key does.
		/// </summary>
		public bool PublicKeyEquals(SigningKey key)
		{
			if (key == null) throw new ArgumentNullException("key");
			var a = KeyData;
			var b = key.KeyData;
			if (a.Modulus == null || a.Exponent == null) throw new InvalidOperationException("Public key data missing.");
			if (b.Modulus == null || b.Exponent == null) throw new ArgumentException("Public key data missing.");
			return CompareBlobs(a.Modulus, b.Modulus) &&
			       CompareBlobs(a.Exponent, b.Exponent);
		}

		/// <summary>
		/// Byte-wise equality; the same array or two nulls count as equal.
		/// </summary>
		static bool CompareBlobs(byte[] a, byte[] b)
		{
			if (a == b) return true;
			if (a == null || b == null) return false;
			if (a.Length != b.Length) return false;
			for (int i = 0; i < a.Length; i++)
				if (a[i] != b[i]) return false;
			return true;
		}
	}
}
