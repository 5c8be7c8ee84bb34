/*
 * Tracks packs by path, and their exported resources by full name, and loads or unloads pack
 * contents as references come and go. Registration reads a pack's header and export directory. It
 * then links each resource, named by prefix plus export name, into a chained hash table. Handles
 * add and release pack references: the first reference queues a load and the last one queues an
 * unload. The pack moves through PackState under its own lock, while the two queues are guarded by
 * loadChainLock. Tick, on the constructing thread, advances one load at a time in small steps or
 * performs queued unloads, and WaitUntilLoaded forces a pack's load to finish.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Cobalt.Base;
using Henchmen.Lua;

namespace Cobalt.Data
{
	public class ResourceManager : IResourceLoaderRegistry
	{
		internal enum PackState
		{
			Registered,
			WaitingToLoad,
			Loading,
			CancellingLoad,
			Loaded,
			WaitingToUnload,
			Unloading,
		}

		/// <summary>
		/// A registered pack: its state, its queue link, its resource records and its reference
		/// count. PacksNext links all registered packs, while LoadNext links the pack into at most
		/// one of the two queues.
		/// </summary>
		internal class PackRec
		{
			public ResourceManager owner;

			public PackRec PacksNext;
			public PackRec LoadNext;
			/// <summary>
			/// State is read without the pack lock by IsLoaded and by the first check in
			/// WaitUntilLoaded.
			/// </summary>
			public volatile PackState State;

			public ResRec[] Resources;
			public Sha1Hash PackHash;

			public Pack Pack;

			public string Path;
			public LString Prefix;

			Int32 refCount;

			public PackRec(ResourceManager owner, String path, Sha1Hash hash, LString prefix, Int32 numResources)
			{
				this.owner = owner;
				Path = path;
				PackHash = hash;
				Prefix = prefix;
				Pack = new Pack();

				Resources = new ResRec[numResources];
				for (Int32 i = 0; i < Resources.Length; ++i)
					Resources[i] = new ResRec(this);
			}

			/// <summary>
			/// The 0-to-1 transition queues a load, or cancels a pending unload or load cancel, while
			/// holding the pack lock.
			/// </summary>
			public void AddRef()
			{
				lock (this)
				{
					refCount++;
					if (refCount == 1)
						owner.OnPackGotFirstReference(this);
				}
			}

			/// <summary>
			/// The 1-to-0 transition, under the pack lock, drops a queued load, flags a running
			/// load for cancellation or queues an unload, depending on the state.
			/// </summary>
			public void Release()
			{
				lock (this)
				{
					refCount--;
					if (refCount == 0)
						owner.OnPackLostLastReference(this);
				}
			}

			public Boolean IsReferenced
			{
				get { return refCount != 0; }
			}

			public Boolean IsLoaded
			{
				get { return State == PackState.Loaded; }
			}

			public void WaitUntilLoaded()
			{
				owner.WaitUntilLoaded(this);
			}
		}

		/// <summary>
		/// One exported resource: its full name (prefix plus export name) for table lookup, the
		/// export name alone, its index in the loaded pack, and the next record in its hash bucket.
		/// </summary>
		internal class ResRec
		{
			public PackRec Pack;
			public LString ResName;
			public LString Name;
			public Int32 ResIndex;
			public ResRec Next;

			internal ResRec(PackRec pack)
			{
				Pack = pack;
			}

			public void AddRef()
			{
				Pack.AddRef();
			}

			public void Release()
			{
				Pack.Release();
			}

			/// <summary>
			/// Blocks until the owning pack is loaded, then indexes the pack's resources with the
			/// index taken from the export directory.
			/// </summary>
			public Resource GetResource()
			{
				Pack.WaitUntilLoaded();
				return Pack.Pack.resources[ResIndex];
			}
		}

		Cobalt.Base.FileSystem fs;
		PackRec firstPack;

		/// <summary>
		/// Stream for the pack currently loading; BeginLoadOperation opens it, and it is closed
		/// when that load completes or is cancelled.
		/// </summary>
		Stream loaderData;
		/// <summary>
		/// Only one pack loads at a time; while this is set, each pass advances this load instead
		/// of starting another.
		/// </summary>
		PackRec currentlyLoadingPack;
		/// <summary>
		/// Both queues push at the head and pop from the tail, so packs are served first in, first
		/// out.
		/// </summary>
		PackRec loadChain;
		PackRec unloadChain;
		readonly object loadChainLock = new object();
		/// <summary>
		/// Captured at construction: the constructing thread is the one WaitUntilLoaded lets drive
		/// the loader directly.
		/// </summary>
		readonly System.Threading.Thread mainThread = System.Threading.Thread.CurrentThread;

		TimeSpan maxTickTime = TimeSpan.FromMilliseconds(1);
		Int32 tickComplexity = 1;

		/// <summary>
		/// Shared scratch buffers that registration grows on demand; LoadBytes always fills
		/// loadBuffer from offset 0.
		/// </summary>
		byte[] loadBuffer = new byte[2048];
		byte[] nameBuf = new byte[128];
		/// <summary>
		/// Fixed at 128 buckets; a name's bucket is its hash code with the sign bit cleared, modulo
		/// the table length.
		/// </summary>
		ResRec[] resTable = new ResRec[128];

		PackLoader loader = new PackLoader();

		public ResourceManager(Cobalt.Base.FileSystem fileSystem)
		{
			if (fileSystem == null)
				throw new ArgumentNullException("fileSystem");

			this.fs = fileSystem;
		}

		public Cobalt.Base.FileSystem FileSystem
		{
			get { return fs; }
		}

		/// <summary>
		/// Runs up to TickComplexity passes. It stops early when a pass finds nothing to load or
		/// unload, or when the elapsed time reaches MaxTickTime. With the defaults of 1 pass and 1
		/// ms, each call does exactly one pass.
		/// </summary>
		public void Tick()
		{
			var startTime = TimeStamp.Now();
			for (Int32 i = 0; i < tickComplexity; ++i)
			{
				if (i != 0)
				{
					// Always run the first pass, or nothing would ever progress
					var runTime = TimeStamp.Now() - startTime;
					if (runTime >= maxTickTime)
						return;
				}

				if (!ProcessLoaderChains())
					return;
			}
		}

		public TimeSpan MaxTickTime
		{
			get { return maxTickTime; }
			set
			{
				if (value <= TimeSpan.Zero)
					throw new ArgumentOutOfRangeException("MaxTickTime");
				maxTickTime = value;
			}
		}

		public Int32 TickComplexity
		{
			get { return tickComplexity; }
			set
			{
				if (value < 1)
					throw new ArgumentOutOfRangeException("TickComplexity");
				tickComplexity = value;
			}
		}

		public void RegisterPack(String path, LString prefix)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (prefix.IsNil)
				throw new ArgumentNullException("prefix");

			InternalRegisterPack(path, ref prefix);
		}

		public void RegisterPack(String path, LString prefix, out PackHandle handle)
		{
			if (path == null)
				throw new ArgumentNullException("path");
			if (prefix.IsNil)
				throw new ArgumentNullException("prefix");

			var pack = InternalRegisterPack(path, ref prefix);
			handle = new PackHandle(pack);
		}

		/// <summary>
		/// Registering the same path again returns the existing record, provided the prefix
		/// matches. The pack is made visible only through LinkPack, after the whole export
		/// directory has been read, so a failure before that leaves it out of the table and the
		/// pack list.
		/// </summary>
		PackRec InternalRegisterPack(String path, ref LString prefix)
		{
			// Look for existing pack of same path, return if found
			var pack = FindPackRec(path);
			if (pack != null)
			{
				if (pack.Prefix != prefix)
					throw new InvalidOperationException("Attempting to reregister a pack with a different prefix.");
				return pack;
			}

			using (Stream input = fs.Open(path, FileAccess.Read, FileMode.Open, FileFlags.None))
			{
				if (input == null)
					throw new FileNotFoundException("The game file could not be opened.", path);

				// Read header
				LoadBytes(input, PackHeader.Size);
				PackHeader header = PackHeader.Parse(loadBuffer, 0);
				if (header.Magic != PackHeader.MagicValue || header.Version != PackHeader.CurrentVersion)
					throw new InvalidDataException("Invalid pack header.");

				// Create decompression stream
				Stream decompressionStream;
				switch (header.Compression)
				{
				case CompressionCodec.None:
					decompressionStream = input;
					break;
				case CompressionCodec.Zlib:
					// Skip zlib header
					LoadBytes(input, 2);
					// DeflateStream reads raw deflate data, which is why the two zlib header bytes
					// are consumed first; leaveOpen is true, so closing it leaves input to the
					// using block.
					decompressionStream = new DeflateStream(input, CompressionMode.Decompress, true);
					break;
				case CompressionCodec.Lzma:
					throw new NotSupportedException();
				case CompressionCodec.Lz4:
					decompressionStream = new Lz4DecoderStream(input, header.CompressedChunkLength);
					break;
				default:
					throw new InvalidDataException("Invalid encoding.");
				}

				// Create pack
				pack = new PackRec(this, path, header.Hash, prefix, header.NumExports);

				// Load export directory
				Int32 dataLength = header.NumExports * 8 + header.ExportNamesBlobLength;
				// Each export entry is an 8-byte pair (resource index, name length) followed by
				// the name bytes. For example, two exports with names of 3 and 5 bytes give a blob
				// length of 8 and 24 bytes in all, with the entries at offsets 0 and 11.
				if (loadBuffer.Length < dataLength)
					loadBuffer = new byte[dataLength];
				LoadBytes(decompressionStream, dataLength);

				// nameBuf holds the prefix once at its start, and each export name is copied right
				// after it, so the full name and the export name share one buffer.
				if (nameBuf.Length < prefix.Length)
					nameBuf = new byte[prefix.Length + 64];
				prefix.CopyTo(nameBuf, 0);

				Int32 offset = 0;
				for (Int32 i = 0; i < header.NumExports; ++i)
				{
					// Read export information
					Int32 resIndex = BitConverter.ToInt32(loadBuffer, offset);
					Int32 resNameLength = BitConverter.ToInt32(loadBuffer, offset + 4);
					Int32 nameLength = prefix.Length + resNameLength;
					if (nameLength > nameBuf.Length)
					{
						// A new buffer starts empty, so the prefix has to be copied again before
						// the name is appended.
						nameBuf = new byte[nameLength];
						prefix.CopyTo(nameBuf, 0);
					}
					Array.Copy(loadBuffer, offset + 8, nameBuf, prefix.Length, resNameLength);
					var resName = new LString(nameBuf, prefix.Length, resNameLength);
					var name = new LString(nameBuf, 0, nameLength);

					// Create resource record
					offset += 8 + resNameLength;
					var res = pack.Resources[i];
					res.ResIndex = resIndex;
					res.Name = name;
					res.ResName = resName;
				}

				// Only a wrapping decompressor is closed here; the file stream itself is closed by
				// the using block.
				if (decompressionStream != input)
					decompressionStream.Close();
			}

			LinkPack(pack);

			return pack;
		}

		/// <summary>
		/// Reads exactly count bytes into loadBuffer from offset 0, retrying on short reads; if the
		/// stream ends first, EndOfStreamException is thrown.
		/// </summary>
		void LoadBytes(Stream src, Int32 count)
		{
			if (loadBuffer.Length < count)
				loadBuffer = new byte[count];

			Int32 bytesRead;
			Int32 offset = 0;
			while (count > 0)
			{
				// May get fewer than count, just keep trying
				bytesRead = src.Read(loadBuffer, offset, count);
				if (bytesRead == 0)
					break;
				offset += bytesRead;
				count -= bytesRead;
			}

			if (count != 0)
				throw new EndOfStreamException();
		}

		void LinkPack(PackRec pack)
		{
			// Put all the resources into the hash table for quick access
			foreach (var resource in pack.Resources)
			{
				// The whole bucket is searched for the full name before linking, and new records
				// go at the bucket head, which the cleanup below relies on.
				Int32 hash = (resource.Name.GetHashCode() & 0x7FFFFFFF) % resTable.Length;
				var node = resTable[hash];
				while (node != null)
				{
					// Full names must be unique across all registered packs; on a collision the
					// resources this pack has linked so far, which head their chains, are unlinked.
					if (node.Name == resource.Name)
					{
						foreach (var linked in pack.Resources)
						{
							Int32 linkedHash = (linked.Name.GetHashCode() & 0x7FFFFFFF) % resTable.Length;
							while (resTable[linkedHash] != null && resTable[linkedHash].Pack == pack)
								resTable[linkedHash] = resTable[linkedHash].Next;
						}
						throw new InvalidOperationException("Resource name collision: " + resource.Name.ToString());
					}
					node = node.Next;
				}

				// Link into table
				resource.Next = resTable[hash];
				resTable[hash] = resource;
			}

			// Link pack in to list of packs
			pack.PacksNext = firstPack;
			// The pack joins the list only after all its resources are linked, so FindPackRec
			// never returns a pack whose names were rejected.
			firstPack = pack;
		}

		PackRec FindPackRec(String path)
		{
			PackRec pack = firstPack;
			while (pack != null)
			{
				if (pack.Path == path)
					return pack;
				pack = pack.PacksNext;
			}
			return null;
		}

		ResRec FindResRec(LString name)
		{
			if (name.IsNil)
				throw new ArgumentNullException("name");

			int hashCode = (name.GetHashCode() & 0x7FFFFFFF) % resTable.Length;
			for (ResRec res = resTable[hashCode]; res != null; res = res.Next)
			{
				if (res.Name == name)
					return res;
			}
			return null;
		}

		/// <summary>
		/// A non-null handle holds a reference, so finding a resource queues its pack for loading;
		/// an unknown name returns null.
		/// </summary>
		public ResourceHandle Find(LString name)
		{
			var res = FindResRec(name);
			if (res == null)
				return null;
			return new ResourceHandle(res);
		}

		public PackHandle FindPackByPath(String path)
		{
			var pack = FindPackRec(path);
			if (pack == null)
				return null;
			return new PackHandle(pack);
		}

		public PackHandle FindPackByResource(LString name)
		{
			var res = FindResRec(name);
			if (res == null)
				return null;
			return new PackHandle(res.Pack);
		}

		public void RegisterResourceLoader(ResourceClass resClass, ResourceLoader loader)
		{
			this.loader.RegisterResourceLoader(resClass, loader);
		}

		/// <summary>
		/// Runs with the pack lock held. Registered queues a load. WaitingToUnload drops the queued
		/// unload and goes back to Loaded, since the unload has not run. CancellingLoad resumes the
		/// running load. Other states need no action.
		/// </summary>
		void OnPackGotFirstReference(PackRec pack)
		{
			switch (pack.State)
			{
			case PackState.Registered:
				lock (loadChainLock)
				{
					AddToLoadChainCore(ref loadChain, pack);
				}
				pack.State = PackState.WaitingToLoad;

				break;
			case PackState.WaitingToUnload:
				lock (loadChainLock)
				{
					RemoveFromLoadChainCore(ref unloadChain, pack);
				}
				pack.State = PackState.Loaded;
				break;
			case PackState.CancellingLoad:
				pack.State = PackState.Loading;
				break;
			}
		}

		/// <summary>
		/// Runs with the pack lock held and mirrors OnPackGotFirstReference. A queued load is
		/// dropped, a running load is flagged so that ProcessCurrentLoadOperation cancels it, and a
		/// loaded pack is queued for unload.
		/// </summary>
		void OnPackLostLastReference(PackRec pack)
		{
			switch (pack.State)
			{
			case PackState.WaitingToLoad:
				lock (loadChainLock)
				{
					RemoveFromLoadChainCore(ref loadChain, pack);
				}
				pack.State = PackState.Registered;
				break;

			case PackState.Loading:
				pack.State = PackState.CancellingLoad;
				break;

			case PackState.Loaded:
				lock (loadChainLock)
				{
					AddToLoadChainCore(ref unloadChain, pack);
				}
				pack.State = PackState.WaitingToUnload;
				break;
			}
		}

		/// <summary>
		/// Returns false only when there was nothing to load or unload, which ends Tick early.
		/// BeginLoadOperation skips any popped pack whose state changed after it was queued, so the
		/// loop keeps popping until a load actually starts.
		/// </summary>
		Boolean ProcessLoaderChains()
		{
			if (currentlyLoadingPack != null)
			{
				ProcessCurrentLoadOperation();
				return true;
			}

			PackRec nextToLoad;
			do
			{
				lock (loadChainLock)
				{
					nextToLoad = PopFromLoadChainCore(ref loadChain);
				}

				if (nextToLoad == null)
					return PumpUnloadChain();

				BeginLoadOperation(nextToLoad);
			}
			while (currentlyLoadingPack == null);

			return true;
		}

		/// <summary>
		/// Unloads at most one pack per call and returns true if it did; queue entries whose state
		/// is no longer WaitingToUnload are skipped.
		/// </summary>
		Boolean PumpUnloadChain()
		{
			PackRec toUnload;
			for (;;)
			{
				lock (loadChainLock)
				{
					toUnload = PopFromLoadChainCore(ref unloadChain);
				}

				if (toUnload == null)
					return false;

				lock (toUnload)
				{
					if (toUnload.State != PackState.WaitingToUnload)
						continue;

					toUnload.State = PackState.Unloading;
					toUnload.Pack.Unload();
					toUnload.State = PackState.Registered;

					// A pack that is referenced again after unloading goes back through the
					// first-reference path, which queues a fresh load.
					if (toUnload.IsReferenced)
						OnPackGotFirstReference(toUnload);
				}
				break;
			}

			return true;
		}

		/// <summary>
		/// Starts a load only from WaitingToLoad; otherwise nothing is opened and
		/// currentlyLoadingPack is left as it was.
		/// </summary>
		void BeginLoadOperation(PackRec nextToLoad)
		{
			lock (nextToLoad)
			{
				if (nextToLoad.State != PackState.WaitingToLoad)
					return;

				loaderData = fs.Open(nextToLoad.Path, FileAccess.Read, FileMode.Open, FileFlags.None);
				loader.BeginLoading(loaderData, nextToLoad.Pack);
				nextToLoad.State = PackState.Loading;
			}
			currentlyLoadingPack = nextToLoad;
		}

		/// <summary>
		/// Advances the current load by one DoWork step, or completes a requested cancellation.
		/// </summary>
		void ProcessCurrentLoadOperation()
		{
			var pack = currentlyLoadingPack;
			if (pack == null)
				return;

			Boolean operationFinished = false;
			lock (pack)
			{
				if (pack.State == PackState.CancellingLoad)
				{
					loader.CancelLoading();
					pack.State = PackState.Registered;
					operationFinished = true;
				}
				else if (loader.DoWork())
				{
					loader.FinishLoading();
					pack.State = PackState.Loaded;
					operationFinished = true;
				}

				// A load that completes with no references left is queued for unload at once
				// through the last-reference path.
				if (!pack.IsReferenced)
					OnPackLostLastReference(pack);
			}

			// The stream is closed outside the pack lock, after the state has already left
			// Loading.
			if (operationFinished)
			{
				loaderData.Close();
				loaderData = null;
				currentlyLoadingPack = null;
			}
		}

		/// <summary>
		/// Returns at once if the pack is loaded. Other threads poll every 16 ms under the pack
		/// lock, while the main thread drives the loader itself.
		/// </summary>
		void WaitUntilLoaded(PackRec pack)
		{
			if (pack.State == PackState.Loaded)
				return;

			if (System.Threading.Thread.CurrentThread != mainThread)
			{
				// Not on the main thread.
				// Block until it's loaded (or cancelled)
				for (;;)
				{
					System.Threading.Thread.Sleep(16);
					lock (pack)
					{
						if (pack.State == PackState.Loaded)
							break;
					}
				}
			}
			else
			{
				// Attempt to suck in I/O data for this pack..
				while (currentlyLoadingPack != null)
					ProcessCurrentLoadOperation();

				// Could be happening on the main thread.
				// Do a dirty pop & do the operation immediately.
				if (pack.State != PackState.Loaded)
				{
					// Taking the pack off the queue stops Tick from popping it again;
					// BeginLoadOperation still starts it only from WaitingToLoad.
					lock (loadChainLock)
					{
						RemoveFromLoadChainCore(ref loadChain, pack);
					}
					BeginLoadOperation(pack);
				}
				while (currentlyLoadingPack != null)
					ProcessCurrentLoadOperation();
			}
		}

		/// <summary>
		/// Each PumpUnloadChain call unloads one pack, so looping until it returns false empties
		/// the unload queue.
		/// </summary>
		public void UnloadUnreferencedData()
		{
			while (PumpUnloadChain())
				;
		}

		void AddToLoadChainCore(ref PackRec chain, PackRec pack)
		{
			pack.LoadNext = chain;
			chain = pack;
		}

		/// <summary>
		/// Does nothing if the pack is not in the chain, and clears LoadNext when the pack is
		/// removed.
		/// </summary>
		void RemoveFromLoadChainCore(ref PackRec chain, PackRec pack)
		{
			PackRec prev = null;
			for (PackRec cur = chain; cur != null; cur = cur.LoadNext)
			{
				if (cur == pack)
				{
					if (prev == null)
						chain = cur.LoadNext;
					else
						prev.LoadNext = cur.LoadNext;
					cur.LoadNext = null;
					return;
				}
				prev = cur;
			}
		}

		/// <summary>
		/// Removes and returns the last node, which is the oldest entry because AddToLoadChainCore
		/// pushes at the head. For example, adding A then B gives the chain B, A, and the first pop
		/// returns A.
		/// </summary>
		static PackRec PopFromLoadChainCore(ref PackRec chain)
		{
			PackRec tail = chain;
			if (tail == null)
				return null;

			PackRec prev = null;
			for (; tail.LoadNext != null; tail = tail.LoadNext)
				prev = tail;

			if (prev == null)
				chain = tail.LoadNext;
			else
				prev.LoadNext = tail.LoadNext;

			tail.LoadNext = null;
			return tail;
		}
	}

	/// <summary>
	/// Holds one pack reference from construction until Close. The finalizer releases it if Close
	/// was never called, and Close suppresses finalization so the release happens only once.
	/// </summary>
	public class ResourceHandle : IDataHandle, IDisposable
	{
		ResourceManager.ResRec res;

		~ResourceHandle()
		{
			this.Close();
		}

		internal ResourceHandle(ResourceManager.ResRec res)
		{
			this.res = res;
			res.AddRef();
		}

		public Boolean IsClosed
		{
			get { return res == null; }
		}

		public void Close()
		{
			if (res == null)
				return;

			res.Release();
			res = null;
			GC.SuppressFinalize(this);
		}

		void IDisposable.Dispose()
		{
			Close();
		}

		public Resource GetResource()
		{
			if (res == null)
				throw new ObjectDisposedException("ResourceHandle");

			return res.GetResource();
		}

		public PackHandle GetPackHandle()
		{
			if (res == null)
				throw new ObjectDisposedException("ResourceHandle");

			return new PackHandle(res.Pack);
		}

		/// <summary>
		/// Handles are equal when they refer to the same resource record, and two closed handles
		/// compare equal because both hold null.
		/// </summary>
		public Boolean Equals(ResourceHandle other)
		{
			return other != null && this.res == other.res;
		}

		public override Boolean Equals(object obj)
		{
			return Equals(obj as ResourceHandle);
		}

		public override int GetHashCode()
		{
			if (res == null)
				return 0;
			return res.GetHashCode();
		}
	}
}
