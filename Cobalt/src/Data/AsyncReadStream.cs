using System;
using System.IO;
using System.Threading.Tasks;

namespace Cobalt.Data
{
	/// <summary>
	/// Reads a stream ahead: while the caller works through one chunk, the next one is already
	/// being read. Position counts on from the source's position at the start, so it stays a file
	/// offset for the pack's alignment.
	/// </summary>
	public sealed class AsyncReadStream : Stream
	{
		const int ChunkSize = 0x10000;

		Stream source;
		byte[] chunk = new byte[ChunkSize], nextChunk = new byte[ChunkSize];
		int chunkPos, chunkLen;
		Task<int> pending;
		long position;

		public AsyncReadStream(Stream source)
		{
			this.source = source;
			this.position = source.CanSeek ? source.Position : 0;
			this.pending = source.ReadAsync(nextChunk, 0, ChunkSize);
		}

		/// <summary>
		/// Waits for the read in flight and starts no other, so the source may be closed after.
		/// A failed read was the loader's to report; it is dropped here.
		/// </summary>
		public void StopReading()
		{
			if (pending == null)
				return;
			try { pending.Wait(); } catch (AggregateException) { }
			pending = null;
		}

		/// <summary>
		/// Returns at most the rest of the current chunk; 0 once the source has ended or reading
		/// has stopped.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (chunkPos == chunkLen)
			{
				if (pending == null)
					return 0;
				chunkLen = pending.GetAwaiter().GetResult();
				chunkPos = 0;
				var read = nextChunk;
				nextChunk = chunk;
				chunk = read;
				pending = chunkLen == 0 ? null : source.ReadAsync(nextChunk, 0, ChunkSize);
			}
			count = Math.Min(count, chunkLen - chunkPos);
			Array.Copy(chunk, chunkPos, buffer, offset, count);
			chunkPos += count;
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
