/*
 * Reads an RSA public key and signature from a stream and checks a SHA-1 hash against them. Load
 * validates the header and sizes before building a SigningKey, and VerifyHash imports only that
 * public key.
 */
using System.IO;
using System.Security.Cryptography;
using Cobalt.Base;

namespace Cobalt.Data
{
	public struct Signature
	{
		public const string HashType = "SHA1";
		public const int HashLength = 20;

		public const int SigMagic = 0x43534947;
		public const int SigVersion = 1;

		public const int MaxModSize = 4096;
		public const int MaxExpSize = 128;

		/// <summary>
		/// Gets or sets the signing key.
		/// </summary>
		public SigningKey SigningKey { get; set; }
		/// <summary>
		/// Gets or sets the signed hash.
		/// </summary>
		public byte[] SignedHashBytes { get; set; }

		public static Signature Load(Stream stream)
		{
			var reader = new BinaryReader(stream);

			int magic = reader.ReadInt32(), version = reader.ReadInt32();
			if (magic != SigMagic || version != SigVersion) throw new InvalidDataException("Invalid signature header.");
			int modSize = reader.ReadInt32();
			int expSize = reader.ReadInt32();
			int sigSize = reader.ReadInt32();
			if (modSize < 0 || modSize > MaxModSize || expSize < 0 || expSize > MaxExpSize)
				throw new InvalidDataException("Invalid public key length.");
			// Sizes are in bits and rounded up to bytes: a 2048-bit modulus gives 256 bytes, the
			// exact signature length required.
			if (sigSize != (modSize + 7) / 8)
				throw new InvalidDataException("Invalid signature length.");

			var props = new RSAParameters();
			props.Modulus = reader.ReadBytes((modSize + 7) / 8);
			props.Exponent = reader.ReadBytes((expSize + 7) / 8);
			var sigBytes = reader.ReadBytes(sigSize);

			return new Signature { SigningKey = new SigningKey(props), SignedHashBytes = sigBytes };
		}

		public bool VerifyHash(Sha1Hash hash)
		{
			// PersistKeyInCsp false keeps the imported key from being persisted in a key
			// container; VerifyHash checks a PKCS#1 v1.5 signature over the SHA-1 digest.
			using (var csp = new RSACryptoServiceProvider { PersistKeyInCsp = false })
			{
				csp.ImportParameters(SigningKey.KeyData);
				return csp.VerifyHash(hash.ToArray(), CryptoConfig.MapNameToOID(HashType), SignedHashBytes);
			}
		}
	}
}
