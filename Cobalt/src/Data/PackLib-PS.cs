/*
 * Holds the in-memory pack and the staged loader that fills it from a stream. PackLoader is driven
 * by BeginLoading, repeated DoWork calls and then FinishLoading or CancelLoading. It parses the
 * pack header, the export table and the per-resource info records, then has the ResourceLoader
 * registered for each resource class construct every resource object. Each resource's data goes
 * through a ResourceStream, one resource per DoWork call, and every loader finalizes at the end.
 * Input may pass through a Deflate or LZ4 decoder, and each resource is either streamed directly
 * or read whole into a shared load buffer. Pack then serves lookups by export name through a
 * binary search over its export table.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;

using Cobalt.Base;

namespace Cobalt.Data {

   /// <summary>Base class for every resource held in a pack.</summary>
   public abstract class Resource {

      /// <summary>
      /// The default does nothing; Pack.Unload and the default DestroyPartiallyConstructedResource
      /// call it on each resource.
      /// </summary>
      protected internal virtual void Unload() {

      }
   }

   /// <summary>
   /// A PackLib "pack" file contains resources to be used in the game.
   /// Packs are built at cook-time as a large binary.
   /// The class itself has no public constructors.
   /// Instead, the <see cref="Cobalt.Data.PackLoader"/> is used to load packs.
   /// </summary>
   ///<remarks>
   /// Resources are looked up by export name. Internally, each export refers
   /// to a resource by its index.
   /// </remarks>
   public sealed class Pack : IDisposable {
      // Fields
      internal Export[] exports;
      /// <summary>
      /// Indexed by resource number; exports, references read by ResourceStream.ReadReference and
      /// the loader stages all use these positions.
      /// </summary>
      internal Resource[] resources;
      internal Sha1Hash hash;

      internal Pack() { }

      public Sha1Hash Hash { get { return hash; } }

      /// <summary>
      /// Returns null when no export has that name; a null name throws in FindExportIndex.
      /// </summary>
      public Resource Find(string name) {
         var index = FindExportIndex(name);
         return index == -1
             ? null
             : resources[exports[index].ResourceIndex];
      }

      /// <summary>
      /// A pack with one export treats it as the default whatever its name. Otherwise the export
      /// named "&lt;default&gt;" is used, or null if there is none.
      /// </summary>
      public Resource GetDefaultResource() {
         if (exports == null) return null;

         return exports.Length == 1
             ? resources[exports[0].ResourceIndex]
             : Find("<default>");
      }

      private int FindExportIndex(string name) {
         if (name == null) throw new ArgumentNullException("name");
         if (exports == null) return -1;

         // The loader stores exports in file order without sorting them, so this search finds
         // names only when that order is ordinal, the same comparison used here.
         int min = 0, max = exports.Length - 1;
         while (min <= max) {
            var pivot = (min + max) / 2;
            var cmp = string.Compare(
                name,
                exports[pivot].Name,
                StringComparison.Ordinal
            );
            if (cmp == 0) return pivot;
            else if (cmp < 0) max = pivot - 1;
            else min = pivot + 1;
         }
         return -1;
      }

      public bool IsLoaded { get { return resources != null; } }

      /// <summary>
      /// Runs only while the export table still exists. It releases each resource through
      /// Resource.Unload, then clears both tables and resets the hash, so IsLoaded reports false.
      /// </summary>
      public void Unload() {
         if (exports == null) return;

         foreach (var res in resources)
            res.Unload();

         resources = null;
         exports = null;
         hash = new Sha1Hash();
      }
      
      /// <summary>
      /// Unloads the pack.
      /// </summary>
      void IDisposable.Dispose() {
         Unload();
      }
   
      // Nested Types

      internal struct Export {
         /// <summary>
         /// Name is decoded from UTF-8 in the export table; ResourceIndex was checked against the
         /// resource count when it was parsed.
         /// </summary>
         public string Name;
         public int ResourceIndex;
      }
   }

   /// <summary>
   /// Loads packs from streams, either in one call or incrementally,
   /// one stage step per call to <see cref="DoWork"/>.
   /// </summary>
   /// <remarks>
   /// Loading goes through a series of stages: parsing the headers,
   /// constructing resource instances, loading resource data, and
   /// finalizing the resources.
   /// </remarks>
   public sealed class PackLoader : IResourceLoaderRegistry {

      // State
      private Pack targetPack;
      /// <summary>
      /// stage selects the step DoWork performs; during LoadResources, stageProgress is the index
      /// of the next resource to load.
      /// </summary>
      private LoadStage stage;
      private int stageProgress;

      // Structures
      [Flags]
      private enum ContentFlags {
         None = 0,
         NotCompressed = 0x01,
      }

      private enum LoadStage {
         None,
         ParseHeaders,
         ConstructResources,
         LoadResources,
         Finalize,
         Done,
      }

      /// <summary>
      /// ResClass, Flags and DataSize come from each info record. CanStream is decided only after
      /// all records have been read.
      /// </summary>
      private struct ResInfo {
         public ResourceClass ResClass;
         public ContentFlags Flags;
         public int DataSize;
         public bool CanStream;
      }

      // Bureaucrat data
      private ResourceLoader[] loaders = new ResourceLoader[(int)ResourceClass.NumResourceClasses];

      // Input pack data
      private AsyncReadStream readStream;
      /// <summary>
      /// packData is the raw input wrapped in an AsyncReadStream. When decodeStream is not null, it
      /// decompresses packData and LoadBytes reads from it instead.
      /// </summary>
      private System.IO.Stream packData;
      private System.IO.Stream decodeStream;

      // Loading data/buffers
      private byte[] loadBuffer;
      private Sha1Hash packHash;
      private ResInfo[] resInfos;
      /// <summary>
      /// Holds the 32-byte header of every resource back to back; ResourceHeader values are views
      /// into it. resInfos and this array are reallocated only when a pack has more resources, so
      /// both outlive a single load.
      /// </summary>
      private byte[] resInfoHeaders;
      private int numResources;
      private ResourceStream resStream;
      
      // LZ4 decoder
      private Lz4DecoderStream lz4DecStm;

      public PackLoader() {
         resStream = new ResourceStream(this);
      }

      public void RegisterResourceLoader(
          ResourceClass resClass, ResourceLoader loader) {
         // A later registration for the same class replaces the earlier one. The array length,
         // ResourceClass.NumResourceClasses, also bounds the class numbers accepted from pack
         // data.
         loaders[(int)resClass] = loader;
      }

      #region Bulk Loading
      /// <summary>
      /// Passing a pack that still holds resources reloads their data into the existing objects;
      /// otherwise a new pack is filled. IsLoading stays true until FinishLoading, CancelLoading or
      /// a failing DoWork.
      /// </summary>
      public void BeginLoading(System.IO.Stream packData, Pack pack = null) {
         if (packData == null) throw new System.ArgumentNullException("packData");
         if (IsLoading)
             throw new System.InvalidOperationException("Already loading another pack.");

         this.packData = readStream = new AsyncReadStream(packData);
         this.targetPack = pack ?? new Pack();
         this.packHash = new Sha1Hash();
         this.stage = LoadStage.ParseHeaders;
         this.stageProgress = 0;
      }

      /// <summary>
      /// Each call performs one step: ParseHeaders, ConstructResources and Finalize each finish in
      /// one call, while LoadResources loads a single resource per call. Returns true once Done is
      /// reached; later calls do nothing and keep returning true.
      /// </summary>
      public bool DoWork() {
         try {
            switch (stage) {
               case LoadStage.ParseHeaders: DoParseHeaders(); break;
               case LoadStage.ConstructResources: DoConstructObjects(); break;
               case LoadStage.LoadResources: DoLoadResource(); break;
               case LoadStage.Finalize: DoFinalize(); break;
            }
         } catch {
            targetPack = null;
            if (decodeStream != null) {
               try { decodeStream.Close(); } catch { }
               decodeStream = null;
            }
            if (readStream != null) readStream.StopReading();
            packData = null;
            stage = LoadStage.None;
            throw;
         }
         return stage == LoadStage.Done;
      }

      /// <summary>
      /// Load calls this only after DoWork reports Done. The header hash is stored only now, so a
      /// pack being refreshed keeps its previous hash during the load.
      /// </summary>
      public Pack FinishLoading() {
         targetPack.hash = packHash;
         var pack = targetPack; targetPack = null;
         stage = LoadStage.None;
         if (decodeStream != null) {
            decodeStream.Close();
            decodeStream = null;
         }
         if (readStream != null) readStream.StopReading();
         packData = null;
         return pack;
      }

      public bool IsLoading { get { return targetPack != null; } }
      #endregion

      #region Shortcut Routines
      public Pack Load(System.IO.Stream packData, Pack pack = null) {
         BeginLoading(packData, pack);
         // Runs every stage synchronously; the loop body is empty because DoWork does all the
         // work.
         do { } while (!DoWork());
         return FinishLoading();
      }

      /// <summary>
      /// Expects a load in progress, because targetPack is used without a null check. During
      /// LoadResources the first stageProgress resources go to their loaders for destruction, and
      /// during Finalize all of them do. A finished load is undone through Pack.Unload.
      /// </summary>
      public void CancelLoading() {
         switch (stage) {
            case LoadStage.LoadResources: UnloadPartiallyConstructedResources(stageProgress); break;
            case LoadStage.Finalize: UnloadPartiallyConstructedResources(numResources); break;
            case LoadStage.Done: targetPack.Unload(); break;
         }

         targetPack.resources = null;
         targetPack.exports = null;
         targetPack.hash = new Sha1Hash();
         targetPack = null;
         stage = LoadStage.None;
         if (decodeStream != null) {
            decodeStream.Close();
            decodeStream = null;
         }
         if (readStream != null) readStream.StopReading();
         packData = null;
      }

      private void UnloadPartiallyConstructedResources(int numResources) {
         // Destroys resources in reverse index order, from numResources - 1 down to 0; the
         // parameter hides the field of the same name.
         for (int i = numResources - 1; i >= 0; --i) {
            var info = resInfos[i];
            var loader = loaders[(int)info.ResClass];
            loader.DestroyPartiallyConstructedResource(targetPack.resources[i]);
         }
      }
      #endregion

      #region Stages
      private void DoParseHeaders() {
         // The 4096-byte buffer is kept between loads and only grows. It always holds a full chunk
         // of 64 info records at 44 bytes each.
         if (loadBuffer == null) loadBuffer = new byte[4096];

         // The header is read before any decoder is set up, so it always comes straight from
         // packData.
         LoadBytes(loadBuffer, 0, PackHeader.Size);
         var header = PackHeader.Parse(loadBuffer, 0);

         if (header.Magic != PackHeader.MagicValue
             || header.Version != PackHeader.CurrentVersion)
            throw new InvalidDataException("Invalid pack header.");

         // If we're re-loading the pack, check the hash and then go through skipping
         bool skipping = targetPack.resources != null;
         // A refresh is accepted only when the new header carries the same hash as the loaded
         // pack.
         if (skipping && targetPack.hash != header.Hash)
            throw new InvalidOperationException("Trying to refresh a loaded pack with different data.");

         switch (header.Compression) {
            case CompressionCodec.None: break;
            case CompressionCodec.Zlib:
               // DeflateStream expects raw deflate data, so the two-byte zlib header is read and
               // dropped first. leaveOpen keeps packData open when the decoder is closed.
               SkipBytes(2, loadBuffer);
               decodeStream = new DeflateStream(packData, CompressionMode.Decompress, true);
               break;
            case CompressionCodec.Lzma:
               throw new NotSupportedException();
            case CompressionCodec.Lz4:
               if (lz4DecStm == null) lz4DecStm = new Lz4DecoderStream();
               // One LZ4 decoder is kept across loads and reset for each pack with the chunk
               // length from the header.
               lz4DecStm.Reset(packData, header.CompressedChunkLength);
               this.decodeStream = lz4DecStm;
               break;
            default: throw new InvalidDataException("Invalid encoding.");
         }

         // The NumObjects bound keeps numResources * ResourceHeader.Length, which sizes
         // resInfoHeaders, within int range.
         if (header.NumExports < 0 || header.ExportNamesBlobLength < 0 || header.NumObjects < 0
             || header.NumObjects > int.MaxValue / ResourceHeader.Length)
            throw new InvalidDataException("Invalid pack header.");
         // Each export takes eight bytes, a resource index and a name length, plus its name bytes
         // in the blob; 3 exports with a 20-byte blob give 44 bytes.
         long exportsLength = (long)header.NumExports * 8 + header.ExportNamesBlobLength;
         if (exportsLength > int.MaxValue)
            throw new InvalidDataException("Invalid pack header.");

         int exportsSize = (int)exportsLength;
         // On a refresh the export table is read and discarded, and the pack keeps the names it
         // already holds.
         if (!skipping) {
            targetPack.exports = new Pack.Export[header.NumExports];
            if (loadBuffer.Length < exportsSize)
               loadBuffer = new byte[exportsSize];
            LoadBytes(loadBuffer, 0, exportsSize);

            int offset = 0;
            for (int i = 0; i < header.NumExports; ++i) {
               // Every entry is checked against the bytes left in the table, so a damaged count or
               // name length throws InvalidDataException instead of reading past the table.
               if (exportsSize - offset < 8)
                  throw new InvalidDataException("Invalid export table.");
               var resIndex = BitConverter.ToInt32(loadBuffer, offset);
               var nameLen = BitConverter.ToInt32(loadBuffer, offset + 4);
               if (resIndex < 0 || resIndex >= header.NumObjects
                   || nameLen < 0 || nameLen > exportsSize - offset - 8)
                  throw new InvalidDataException("Invalid export table.");
               var name = Encoding.UTF8.GetString(loadBuffer, offset + 8, nameLen);
               offset += 8 + nameLen;
               targetPack.exports[i].Name = name;
               targetPack.exports[i].ResourceIndex = resIndex;
            }
         } else SkipBytes(exportsSize, loadBuffer);

         numResources = header.NumObjects;
         // A refresh also needs the same resource count, because the existing resource objects are
         // reused one for one.
         if (skipping && targetPack.resources.Length != numResources)
            throw new InvalidOperationException("Trying to refresh a loaded pack with different data.");
         if (resInfos == null || resInfos.Length < numResources) {
            resInfos = new ResInfo[numResources];
            resInfoHeaders = new byte[numResources * ResourceHeader.Length];
         }

         // Info records are read 64 at a time, 44 bytes each: class at offset 0, flags at 4, data
         // size at 8, then the 32-byte resource header at 12. 150 resources arrive as chunks of
         // 64, 64 and 22 records, and the largest chunk is 2816 bytes.
         const int InfoInChunk = 64;
         for (int baseIndex = 0; baseIndex < numResources; baseIndex += InfoInChunk) {
            int lim = Math.Min(baseIndex + InfoInChunk, numResources);
            int count = lim - baseIndex, size = 44 * count;

            LoadBytes(loadBuffer, 0, size);
            for (int i = 0; i < count; ++i) {
               int resIndex = baseIndex + i, loadIndex = i * 44;
               int resClass = BitConverter.ToInt32(loadBuffer, loadIndex);
               int dataSize = BitConverter.ToInt32(loadBuffer, loadIndex + 8);
               if (resClass < 0 || resClass >= loaders.Length || dataSize < 0)
                  throw new InvalidDataException("Invalid resource info.");
               resInfos[resIndex].ResClass = (ResourceClass)resClass;
               resInfos[resIndex].Flags = (ContentFlags)BitConverter.ToInt32(loadBuffer, loadIndex + 4);
               resInfos[resIndex].DataSize = dataSize;
               Array.Copy(loadBuffer, loadIndex + 12,
                   resInfoHeaders, resIndex * ResourceHeader.Length,
                   ResourceHeader.Length);
            }
         }

         int loadBufferSize = 0;
         for (int i = 0; i < numResources; ++i) {
            var loader = loaders[(int)resInfos[i].ResClass];
            if (loader == null) throw new InvalidOperationException(
                "Don't have a loader registered for a resource in this pack.");

            // A resource is streamed only when its loader accepts streaming and it is flagged
            // NotCompressed. Every other resource is read whole into loadBuffer, so the buffer
            // grows to the largest such DataSize.
            resInfos[i].CanStream = loader.CanLoadFromStream(new ResourceInfo(
                resInfoHeaders, i * ResourceHeader.Length, resInfos[i].DataSize));
            if ((resInfos[i].Flags & ContentFlags.NotCompressed) == 0)
               resInfos[i].CanStream = false;
            if (!resInfos[i].CanStream)
               loadBufferSize = Math.Max(loadBufferSize, resInfos[i].DataSize);
         }

         if (loadBuffer.Length < loadBufferSize)
            loadBuffer = new byte[loadBufferSize];
         this.packHash = header.Hash;
         // A refresh goes straight to loading into the existing objects. A pack with no resources
         // skips LoadResources, whose step reads resources[stageProgress].
         this.stage = skipping ? (numResources == 0 ? LoadStage.Finalize : LoadStage.LoadResources) : LoadStage.ConstructResources;
         this.stageProgress = 0;
      }

      private void DoConstructObjects() {
         // All resources are constructed before any is loaded, so references read during loading
         // can point at any resource in the pack.
         targetPack.resources = new Resource[numResources];
         for (int i = 0; i < numResources; ++i) {
            var loader = loaders[(int)resInfos[i].ResClass];
            var info = new ResourceInfo(
                resInfoHeaders, i * ResourceHeader.Length, resInfos[i].DataSize);
            targetPack.resources[i] = loader.ConstructResource(info);
         }
         this.stage = numResources == 0 ? LoadStage.Finalize : LoadStage.LoadResources;
         this.stageProgress = 0;
      }

      private void DoLoadResource() {
         int i = stageProgress;
         var res = targetPack.resources[i];
         var info = resInfos[i];
         var loader = loaders[(int)info.ResClass];

         var resInfo = new ResourceInfo(
             resInfoHeaders, i * ResourceHeader.Length, info.DataSize);
         // The first resource flagged NotCompressed closes and drops the decoder; from then on
         // every resource, flagged or not, is read straight from packData.
         if (decodeStream != null && (info.Flags & ContentFlags.NotCompressed) != 0) {
            decodeStream.Close();
            decodeStream = null;
         }
         // When reading straight from packData, input first moves to a 16-byte boundary; at
         // position 1000 the 8 bytes up to 1008 are skipped.
         if (decodeStream == null)
            AlignInput(16, loadBuffer);
         if (info.CanStream)
            resStream.BeginResource(decodeStream ?? packData, resInfo);
         else {
            LoadBytes(loadBuffer, 0, info.DataSize);
            resStream.BeginResource(loadBuffer, 0, resInfo);
         }

         // A streamed resource reads straight from the pack input, so EndResource must drain
         // whatever the loader left unread before the next resource starts.
         loader.LoadResource(res, resStream);
         resStream.EndResource();

         if (++stageProgress == numResources) {
            this.stage = LoadStage.Finalize;
            this.stageProgress = 0;
         }
      }

      private void DoFinalize() {
         for (int i = 0; i < numResources; ++i) {
            var loader = loaders[(int)resInfos[i].ResClass];
            // Resources are finalized in index order, once every one of them holds its data.
            loader.FinalizeResource(targetPack.resources[i], this);
         }
         this.stage = LoadStage.Done;
      }
      #endregion

      #region Helpers
      private void LoadBytes(
          byte[] buffer, int index, int count) {
         // Reads go through the decoder when one is active. Short reads repeat until count bytes
         // arrive, and a zero-byte read before that throws EndOfStreamException.
         var stm = decodeStream ?? packData;
         while (count > 0) {
            int bytesRead = stm.Read(buffer, index, count);
            if (bytesRead == 0) break;
            index += bytesRead;
            count -= bytesRead;
         }
         if (count != 0) throw new EndOfStreamException();
      }

      private void SkipBytes(
          int count, byte[] dummyBuffer) {
         while (count > 0) {
            // Skipped bytes go through LoadBytes in pieces no larger than the dummy buffer, so
            // they also pass through the decoder when one is active.
            int thisSkip = Math.Min(count, dummyBuffer.Length);
            LoadBytes(dummyBuffer, 0, thisSkip);
            count -= thisSkip;
         }
      }

      private void AlignInput(
          int alignment, byte[] dummyBuffer) {
         // Alignment uses packData.Position, the raw stream offset; the only caller aligns only
         // when no decoder is active.
         var align = (alignment - packData.Position % alignment) % alignment;
         SkipBytes((int)align, dummyBuffer);
      }
      #endregion

      /// <summary>
      /// A read-only stream over the data of a single resource, backed
      /// either by the pack stream or by an in-memory buffer.
      /// </summary>
      /// <remarks>
      /// Each <see cref="ResourceLoader"/> reads the resource data through
      /// this stream while the resource is being loaded.
      /// </remarks>
      public sealed class ResourceStream : System.IO.Stream {
         public PackLoader Loader { get; private set; }

         internal ResourceStream(PackLoader loader) { this.Loader = loader; }

         /// <summary>
         /// While a resource is open, exactly one of buffer and baseStream is set; length and
         /// position count bytes of the current resource only.
         /// </summary>
         private byte[] buffer;
         private int bufferOffset;
         private System.IO.Stream baseStream;
         private int length, position;
         /// <summary>
         /// Scratch space for the little-endian readers and for streamed bulk reads of primitives,
         /// 512 bytes at a time.
         /// </summary>
         private byte[] parseBuffer = new byte[512];

         internal void BeginResource(System.IO.Stream stream, ResourceInfo info) {
            this.buffer = null;
            this.baseStream = stream;
            this.length = info.DataLength;
            this.position = 0;
            this.ResourceHeader = info.Header;
         }

         internal void BeginResource(
             byte[] buffer, int index, ResourceInfo info) {
            this.baseStream = null;
            this.buffer = buffer;
            this.bufferOffset = index;
            this.length = info.DataLength;
            this.position = 0;
            this.ResourceHeader = info.Header;
         }

         /// <summary>
         /// Unread bytes of a streamed resource are read into the loader's loadBuffer and dropped,
         /// leaving the input at the start of the next resource. A buffered resource needs nothing,
         /// since loadBuffer was filled with exactly its data.
         /// </summary>
         internal void EndResource() {
            var baseStm = this.baseStream;
            this.buffer = null;
            this.baseStream = null;
            if (position == length || baseStm == null) return;

            // Read out the rest of the resource data
            var skipBuffer = Loader.loadBuffer;
            int remaining = length - position;
            while (remaining > 0) {
               int thisRead = baseStm.Read(
                   skipBuffer, 0, Math.Min(remaining, skipBuffer.Length));
               if (thisRead == 0) throw new EndOfStreamException();
               remaining -= thisRead;
            }
         }

         public ResourceHeader ResourceHeader { get; private set; }

         public byte[] Buffer { get { return buffer; } }

         public override bool CanRead { get { return true; } }
         public override bool CanWrite { get { return false; } }
         public override bool CanSeek { get { return false; } }
         /// <summary>
         /// Requests are clamped to the bytes left in the resource, so reads past its end return 0
         /// and never touch the next resource's data. A stream that ends early throws
         /// EndOfStreamException.
         /// </summary>
         public override int Read(byte[] buffer, int offset, int count) {
            if (buffer == null) throw new ArgumentNullException("buffer");
            if (offset < 0 || count < 0 || buffer.Length - offset < count)
               throw new ArgumentOutOfRangeException();

            int actualCount = length - position;
            if (count > actualCount) count = actualCount;
            if (count == 0) return 0;

            if (this.buffer != null) {
               Array.Copy(this.buffer, bufferOffset + position, buffer, offset, count);
               position += count;
            } else {
               int done = 0, read;
               while (done < count) {
                  read = baseStream.Read(buffer, offset + done, count - done);
                  if (read == 0) throw new EndOfStreamException();
                  position += read;
                  done += read;
               }
            }

            return count;
         }

         public override int ReadByte() {
            if (position == length) return -1;
            if (buffer != null) return this.buffer[position++];

            int value = baseStream.ReadByte();
            if (value == -1) throw new EndOfStreamException();
            ++position;
            return value;
         }

         public override void Write(
             byte[] buffer, int offset, int count) {
            throw new NotSupportedException();
         }

         public override long Length { get { return length; } }
         public override void SetLength(long value) {
            throw new NotSupportedException();
         }

         public override long Position {
            get { return position; }
            set { throw new NotSupportedException(); }
         }
         public override long Seek(long offset, SeekOrigin origin) {
            throw new NotSupportedException();
         }

         public override void Flush() { }

         /// <summary>
         /// Multi-byte values are assembled little-endian from parseBuffer; the bytes 0x34 0x12
         /// give 0x1234.
         /// </summary>
         public short ReadInt16() {
            LoadParseBuffer(2);
            return (short)(parseBuffer[0] | parseBuffer[1] << 8);
         }

         public void Read(
             short[] dest, int index, int count) {
            ReadPrimitives(dest, 2, index, count);
         }

         public short[] ReadInt16s(int count) {
            var dest = new short[count];
            ReadPrimitives(dest, 2, 0, count);
            return dest;
         }

         public UInt16 ReadUInt16() {
            LoadParseBuffer(2);
            return (ushort)(parseBuffer[0] | parseBuffer[1] << 8);
         }

         public void Read(
             ushort[] dest, int index, int count) {
            ReadPrimitives(dest, 2, index, count);
         }

         public UInt16[] ReadUInt16s(int count) {
            var dest = new ushort[count];
            ReadPrimitives(dest, 2, 0, count);
            return dest;
         }

         public int ReadInt32() {
            LoadParseBuffer(4);
            return parseBuffer[0] |
                parseBuffer[1] << 8 |
                parseBuffer[2] << 16 |
                parseBuffer[3] << 24;
         }

         public void Read(
             int[] dest, int index, int count) {
            ReadPrimitives(dest, 4, index, count);
         }

         public int[] ReadInt32s(int count) {
            var dest = new int[count];
            ReadPrimitives(dest, 4, 0, count);
            return dest;
         }

         public UInt32 ReadUInt32() {
            LoadParseBuffer(4);
            return (uint)parseBuffer[0] |
                (uint)parseBuffer[1] << 8 |
                (uint)parseBuffer[2] << 16 |
                (uint)parseBuffer[3] << 24;
         }

         public void Read(
             uint[] dest, int index, int count) {
            ReadPrimitives(dest, 4, index, count);
         }

         public UInt32[] ReadUInt32s(int count) {
            var dest = new uint[count];
            ReadPrimitives(dest, 4, 0, count);
            return dest;
         }

         public Int64 ReadInt64() {
            LoadParseBuffer(8);
            return (long)parseBuffer[0] |
                (long)parseBuffer[1] << 8 |
                (long)parseBuffer[2] << 16 |
                (long)parseBuffer[3] << 24 |
                (long)parseBuffer[4] << 32 |
                (long)parseBuffer[5] << 40 |
                (long)parseBuffer[6] << 48 |
                (long)parseBuffer[7] << 56;
         }

         public void Read(
             long[] dest, int index, int count) {
            ReadPrimitives(dest, 8, index, count);

         }

         public Int64[] ReadInt64s(int count) {
            var dest = new long[count];
            ReadPrimitives(dest, 8, 0, count);
            return dest;
         }

         public float ReadSingle() {
            LoadParseBuffer(4);
            return BitConverter.ToSingle(parseBuffer, 0);
         }

         public void Read(
             float[] dest, int index, int count) {
            ReadPrimitives(dest, 4, index, count);
         }

         public float[] ReadSingles(int count) {
            var dest = new float[count];
            ReadPrimitives(dest, 4, 0, count);
            return dest;
         }

         /// <summary>
         /// Read already clamps to the end of the resource, so a short count here means the
         /// resource ran out before the value was complete.
         /// </summary>
         private void LoadParseBuffer(int count) {
            if (Read(parseBuffer, 0, count) != count)
               throw new EndOfStreamException();
         }

         /// <summary>
         /// BlockCopy copies raw bytes into the typed array, so each element takes the byte order
         /// of the running machine.
         /// </summary>
         private void ReadPrimitives(
             Array dest, int primSize,
             int index, int count) {
            if (dest == null) throw new ArgumentNullException("dest");
            if (index < 0 || count < 0 || dest.Length - index < count)
               throw new ArgumentOutOfRangeException();

            if (buffer != null) {
               // The resource is already in memory
               int actualCount = (length - position) / primSize;
               if (count > actualCount) throw new EndOfStreamException();
               int bulkBytes = count * primSize;
               System.Buffer.BlockCopy(
                   this.buffer, position,
                   dest, index * primSize, bulkBytes);
               position += bulkBytes;
            } else {
               // Streamed data arrives through parseBuffer in batches of 512 / primSize elements;
               // 300 ints come as 128, 128 and 44.
               int bulkSize = parseBuffer.Length / primSize;
               int bulkLim = 0;
               for (int i = 0; i < count; i = bulkLim) {
                  bulkLim = Math.Min(i + bulkSize, count);
                  int bulkCount = bulkLim - i;
                  LoadParseBuffer(bulkCount * primSize);
                  System.Buffer.BlockCopy(
                      parseBuffer, 0,
                      dest, (index + i) * primSize,
                      bulkCount * primSize);
               }
            }
         }

         public byte[] ReadBytes(int count) {
            var data = new byte[count];
            if (Read(data, 0, count) != count)
               throw new EndOfStreamException();
            return data;
         }


         /// <summary>
         /// 0xffffffff encodes a null reference. Any other value indexes the pack's resources,
         /// which all exist, though maybe not yet loaded, because construction finishes before
         /// loading starts.
         /// </summary>
         public Resource ReadReference() {
            uint refIndex = ReadUInt32();
            return refIndex == 0xffffffff
                ? null
                : Loader.targetPack.resources[refIndex];
         }

         public void ReadReferences(
             Resource[] dest, int index, int count) {
            for (int i = 0; i < count; ++i)
               dest[index + i] = ReadReference();
         }

         public Resource[] ReadReferences(int count) {
            var dest = new Resource[count];
            ReadReferences(dest, 0, count);
            return dest;
         }
      }
   }

   /// <summary>
   /// A ResourceLoader constructs and loads resources of a particular type.
   /// </summary>
   /// <remarks>
   /// Resources are first constructed from their header, then loaded from
   /// their data, and finally finalized once every resource in the pack exists.
   /// </remarks>
   public abstract class ResourceLoader {
      public abstract Resource ConstructResource(ResourceInfo info);

      public abstract void LoadResource(Resource obj, PackLoader.ResourceStream data);

      /// <summary>
      /// When this returns false, or the resource is not flagged NotCompressed, the data is read
      /// whole into memory before LoadResource runs, and ResourceStream.Buffer exposes it.
      /// </summary>
      public virtual bool CanLoadFromStream(ResourceInfo info) {
         return true;
      }

      public virtual void FinalizeResource(Resource obj, PackLoader loader) {
      }

      /// <summary>
      /// CancelLoading calls this for each resource loaded so far, in reverse order.
      /// </summary>
      public virtual void DestroyPartiallyConstructedResource(Resource obj) {
         obj.Unload();
      }
   }

   /// <summary>
   /// A 32-byte block of metadata about a resource.
   /// </summary>
   /// <remarks>
   /// All accessors take a byte offset into the header and read the value
   /// stored at that offset.
   /// </remarks>
    public struct ResourceHeader {
      public const int Length = 32;
      /// <summary>
      /// The header is a view over the loader's shared resInfoHeaders array, not a copy, so its
      /// bytes change when a later load refills that array. Values are read with BitConverter in
      /// the running machine's byte order.
      /// </summary>
      private byte[] headerBytes;
      private int offset;

      public byte this[int index] { get { return headerBytes[offset + index]; } }

      public byte GetByte(int index) {
         return headerBytes[offset + index];
      }
      public sbyte GetSByte(int index) {
         return (sbyte)headerBytes[offset + index];
      }
      public short GetInt16(int index) {
         return BitConverter.ToInt16(headerBytes, offset + index);
      }
      public ushort GetUInt16(int index) {
         return BitConverter.ToUInt16(headerBytes, offset + index);
      }
      public int GetInt32(int index) {
         return BitConverter.ToInt32(headerBytes, offset + index);
      }
      public uint GetUInt32(int index) {
         return BitConverter.ToUInt32(headerBytes, offset + index);
      }
      public long GetInt64(int index) {
         return BitConverter.ToInt64(headerBytes, offset + index);
      }
      public ulong GetUInt64(int index) {
         return BitConverter.ToUInt64(headerBytes, offset + index);
      }
      public float GetSingle(int index) {
         return BitConverter.ToSingle(headerBytes, offset + index);
      }
      public double GetDouble(int index) {
         return BitConverter.ToDouble(headerBytes, offset + index);
      }

      internal ResourceHeader(byte[] buffer, int offset) {
         this.headerBytes = buffer;
         this.offset = offset;
      }
   }

   /// <summary>
   /// The loader builds one for each resource, pairing its header view with the DataSize from the
   /// info record.
   /// </summary>
   public struct ResourceInfo {
      public ResourceHeader Header;
      public int DataLength;

      internal ResourceInfo(
          byte[] headerBuffer, int headerOffset, int dataLength) {
         Header = new ResourceHeader(headerBuffer, headerOffset);
         DataLength = dataLength;
      }
   }


   [StructLayout(LayoutKind.Sequential)]
   internal struct PackHeader {
      /// <summary>
      /// Field offsets: magic 0, version 4, hash 8 up to 28, flags 28, export count 32, names blob
      /// length 36, resource count 40, pack length 44, compressed chunk length 52, for 60 bytes in
      /// all.
      /// </summary>
      public const int Size = 60, UnhashedSize = 28;
      public const uint MagicValue = 0x43504b47, CurrentVersion = 6;

      public uint Magic, Version;
      public PackFlags Flags;
      public int NumExports, ExportNamesBlobLength, NumObjects;
      public long PackLength;
      public Sha1Hash Hash;
      public long CompressedChunkLength;

      /// <summary>
      /// UnhashedSize, 28, doubles as the shift here: the compression codec is the top four bits of
      /// the flags word.
      /// </summary>
      public CompressionCodec Compression { get { return (CompressionCodec)((uint)Flags >> UnhashedSize); } }

      public static PackHeader Parse(byte[] buffer, int index) {
         PackHeader header;
         header.Magic = BitConverter.ToUInt32(buffer, index);
         header.Version = BitConverter.ToUInt32(buffer, index + 4);
         header.Hash = new Sha1Hash(buffer, index + 8);
         header.Flags = (PackFlags)BitConverter.ToUInt32(buffer, index + UnhashedSize);
         header.NumExports = BitConverter.ToInt32(buffer, index + 32);
         header.ExportNamesBlobLength = BitConverter.ToInt32(buffer, index + 36);
         header.NumObjects = BitConverter.ToInt32(buffer, index + 40);
         header.PackLength = BitConverter.ToInt64(buffer, index + 44);
         header.CompressedChunkLength = BitConverter.ToInt64(buffer, index + 52);
         return header;
      }
   }
}
