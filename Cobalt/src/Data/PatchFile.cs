/*
 * Checks and extracts patch archives that begin with a 56-byte header: magic and version, a
 * 20-byte SHA-1 hash, then at offset 28 the codec, at 32 and 36 the special and regular file
 * counts, at 40 the end of the hashed data and at 48 the compressed size. IsHashValid hashes from
 * offset 28 up to that end and compares with the stored hash. Unpack reads the special files
 * through the chosen decoder, then the regular files uncompressed after the compressed section.
 * Both read from the stream's current position.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text;
using Cobalt.Base;

namespace Cobalt.Data
{
	/// <summary>
	/// Read from header offset 28 to select Unpack's decoder; values outside this list are rejected
	/// as invalid.
	/// </summary>
	internal enum CompressionCodec
	{
		None = 0,
		Zlib = 1,
		Lzma = 2,
		Lz4 = 3
	}

	public class PatchFile
	{
		public const uint Magic = 0x43415243;
		public const uint Version = 1;

		/// <summary>
		/// Verifies whether the integrity hash of a patch file is valid.
		/// </summary>
		/// <param name="patchStream">Stream to read the data from.</param>
		/// <param name="hash">Receives the SHA-1 hash embedded in the patch header.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="patchStream"/> is <c>null</c>.</exception>
		/// <returns>Whether the hash of the patch data is valid.</returns>
		public static bool IsHashValid(Stream patchStream, out Sha1Hash hash)
		{
			if (patchStream == null) throw new ArgumentNullException("patchStream");

			hash = default(Sha1Hash);

			var buf = new byte[8192];

			// Read header and embedded hash
			if (patchStream.Read(buf, 0, 28) != 28) return false;

			// Verify magic and version, and retrieve embedded hash
			if (BitConverter.ToUInt32(buf, 0) != Magic || BitConverter.ToUInt32(buf, 4) != Version)
				return false;
			// Bytes 8 to 27 of the header hold the stored hash.
			hash = new Sha1Hash(buf, 8);

			// Read the end offset of the hashed data
			if (patchStream.Read(buf, 0, 28) != 28) return false;
			// This second read covers header bytes 28 to 55, so offset 12 here is absolute offset
			// 40.
			long hashedDataEnd = BitConverter.ToInt64(buf, 12);

			// Hash rest of file after this point
			// and check against stored hash.
			Sha1Hash computedHash;
			using (var sha1 = new SHA1CryptoServiceProvider())
			{
				// The digest starts at header offset 28, so it spans everything after the stored
				// hash itself, up to hashedDataEnd.
				sha1.TransformBlock(buf, 0, 28, buf, 0);
				for (long pos = 56; pos < hashedDataEnd; )
				{
					long amt = patchStream.Read(buf, 0, (int)Math.Min(buf.Length, hashedDataEnd - pos));
					// A stream ending before hashedDataEnd stops hashing here, and the shorter
					// digest is compared as usual.
					if (amt == 0) break;
					sha1.TransformBlock(buf, 0, (int)amt, buf, 0);
					pos += amt;
				}
				sha1.TransformFinalBlock(buf, 0, 0);
				computedHash = new Sha1Hash(sha1.Hash);
			}
			return computedHash == hash;
		}

		/// <summary>
		/// Verifies whether the integrity hash of a patch file is valid.
		/// </summary>
		/// <param name="patchStream">Stream to read the data from.</param>
		/// <exception cref="System.ArgumentNullException"><paramref name="patchStream"/> is <c>null</c>.</exception>
		/// <returns>Whether the hash of the patch data is valid.</returns>
		public static bool IsHashValid(Stream patchStream)
		{
			Sha1Hash hash;
			return IsHashValid(patchStream, out hash);
		}

		public static void Unpack(Stream patchStream, string outDir)
		{
			var buf = new byte[0x2000];
			// The header is read in one go; Position is later set absolutely, so a compressed
			// patch must start at offset 0 of a seekable stream.
			if (patchStream.Read(buf, 0, 56) != 56)
				throw new EndOfStreamException();
			if (BitConverter.ToUInt32(buf, 0) != Magic || BitConverter.ToUInt32(buf, 4) != Version)
				throw new InvalidDataException("Invalid header.");

			var compression = (CompressionCodec)BitConverter.ToInt32(buf, 28);
			int numFilesSpecial = BitConverter.ToInt32(buf, 32);
			int numFilesRegular = BitConverter.ToInt32(buf, 36);
			long compSize = BitConverter.ToInt64(buf, 48);

			Stream decoder;
			switch (compression)
			{
				case CompressionCodec.None:
					decoder = patchStream;
					break;

				case CompressionCodec.Zlib: // Skip stream header
					if (patchStream.Read(buf, 0, 2) != 2)
						throw new EndOfStreamException();
					// DeflateStream decodes raw deflate data, which is why the two header bytes
					// were consumed; leaveOpen keeps patchStream open when the decoder is closed.
					decoder = new DeflateStream(patchStream, CompressionMode.Decompress, true);
					break;

				case CompressionCodec.Lzma:
					throw new NotSupportedException();
				case CompressionCodec.Lz4:
					decoder = new Lz4DecoderStream(patchStream, compSize);
					break;

				default:
					throw new InvalidDataException("Invalid encoding.");
			}

			try
			{
				UnpackFiles(decoder, buf, numFilesSpecial, outDir);
			}
			finally
			{
				if (decoder != patchStream)
					decoder.Close();
			}
			// The decoder reads ahead; the regular files start where the compressed part ends.
			if (decoder != patchStream)
				patchStream.Position = 56 + compSize;
			// For example compSize 1000 puts the first regular file at offset 1056; compSize
			// therefore counts every byte after the header, including a skipped zlib header.
			UnpackFiles(patchStream, buf, numFilesRegular, outDir);
		}

		static void UnpackFiles(Stream srcStream, byte[] readBuf, int numFiles, string outDir)
		{
			// A trailing separator makes the prefix test exact: with base /out/, a resolved
			// /out2/x is rejected instead of matching /out.
			string baseDir = Path.GetFullPath(string.IsNullOrEmpty(outDir) ? "." : outDir);
			if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
			    !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
				baseDir += Path.DirectorySeparatorChar;

			for (int i = 0; i < numFiles; i++)
			{
				// Read file entry header
				if (srcStream.Read(readBuf, 0, 8) != 8) throw new EndOfStreamException();
				// Each entry is a 4-byte data size, a 4-byte path length bounded by the buffer
				// size, the UTF-8 path and then the data.
				int fileSize = BitConverter.ToInt32(readBuf, 0);
				int pathLength = BitConverter.ToInt32(readBuf, 4);
				if (pathLength < 0 || pathLength > readBuf.Length)
					throw new InvalidDataException("Invalid path length.");

				// Read file path
				if (srcStream.Read(readBuf, 0, pathLength) != pathLength)
					throw new EndOfStreamException();
				string path = Encoding.UTF8.GetString(readBuf, 0, pathLength);

				string outPath = Path.Combine(baseDir, path);
				// Paths resolving outside baseDir are refused, e.g. ../x under /data/out/ becomes
				// /data/x; Path.Combine returns a rooted entry path unchanged, which this check
				// then refuses too.
				if (!Path.GetFullPath(outPath).StartsWith(baseDir, StringComparison.Ordinal))
					throw new InvalidDataException("Invalid file path.");
				FileSystem.CreateDirectory(Path.GetDirectoryName(outPath));

				// Write file data
				using (var fs = File.Create(outPath))
				{
					int memberDataPos = 0;
					// Copies in buffer-sized chunks; a stream ending before fileSize bytes throws,
					// and a zero size leaves an empty file.
					while (memberDataPos < fileSize)
					{
						int amt = srcStream.Read(readBuf, 0, Math.Min(readBuf.Length, fileSize - memberDataPos));
						if (amt == 0) throw new EndOfStreamException();
						fs.Write(readBuf, 0, amt);
						memberDataPos += amt;
					}
				}
			}
		}

		static int ReadInt32(Stream stream, byte[] readBuf)
		{
			if (stream.Read(readBuf, 0, 4) != 4) throw new EndOfStreamException();
			return BitConverter.ToInt32(readBuf, 0);
		}

		static long ReadInt64(Stream stream, byte[] readBuf)
		{
			if (stream.Read(readBuf, 0, 8) != 8) throw new EndOfStreamException();
			return BitConverter.ToInt64(readBuf, 0);
		}

		static string ReadString(Stream stream, byte[] readBuf)
		{
			int len = ReadInt32(stream, readBuf);
			if (len < 0 || len > 512)
				throw new InvalidDataException("Invalid string length.");
			if (stream.Read(readBuf, 0, len) != len)
				throw new EndOfStreamException();
			return Encoding.UTF8.GetString(readBuf, 0, len);
		}
	}
}
