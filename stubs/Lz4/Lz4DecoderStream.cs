// Stand-in for the engine's LZ4 decoder: the decoding itself is handed to K4os.Compression.LZ4.
using System;
using System.IO;
using K4os.Compression.LZ4;

namespace Cobalt.Data
{
	/// <summary>
	/// Reads one raw LZ4 block (no frame, no size prefix) of the given compressed length. It takes
	/// exactly that many bytes from the stream under it and never closes that stream, so the caller
	/// reads on from the end of the compressed data.
	/// </summary>
	public class Lz4DecoderStream : Stream
	{
		byte[] input = new byte[0], output = new byte[0x10000];
		int outputLength, position;

		public Lz4DecoderStream()
		{
		}

		public Lz4DecoderStream(Stream input, long length)
		{
			Reset(input, length);
		}

		/// <summary>
		/// Reads and decodes the whole block now. The decoded size is not stored, so the output
		/// buffer doubles while the block fills it.
		/// </summary>
		public void Reset(Stream input, long length)
		{
			if (this.input.Length < length)
				this.input = new byte[length];
			for (int n = 0, r; n < length; n += r)
				if ((r = input.Read(this.input, n, (int)length - n)) == 0)
					throw new EndOfStreamException();
			var block = new ReadOnlySpan<byte>(this.input, 0, (int)length);
			while ((outputLength = LZ4Codec.PartialDecode(block, output)) == output.Length)
				output = new byte[output.Length * 2];
			if (outputLength < 0)
				throw new InvalidDataException("Invalid LZ4 data.");
			position = 0;
		}

		public override int Read(byte[] buffer, int offset, int count)
		{
			count = Math.Min(count, outputLength - position);
			Array.Copy(output, position, buffer, offset, count);
			position += count;
			return count;
		}

		public override bool CanRead { get { return true; } }
		public override bool CanSeek { get { return false; } }
		public override bool CanWrite { get { return false; } }
		public override long Length { get { throw new NotSupportedException(); } }

		public override long Position
		{
			get { return position; }
			set { throw new NotSupportedException(); }
		}

		public override void Flush()
		{
		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new NotSupportedException();
		}

		public override void SetLength(long value)
		{
			throw new NotSupportedException();
		}

		public override void Write(byte[] buffer, int offset, int count)
		{
			throw new NotSupportedException();
		}
	}
}
