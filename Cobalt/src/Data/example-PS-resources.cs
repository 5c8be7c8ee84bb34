/*
 * Defines two resource types and their loaders. Index is a string-to-integer hash table stored as
 * an array of chain offsets followed by a byte block of chained entries. Lookups by string or by
 * UTF-8 bytes hash the key, pick a chain and walk its ordered entries. Blob keeps its resource
 * data byte for byte. Each loader sizes its object from the ResourceInfo in ConstructResource and
 * fills it from the ResourceStream in LoadResource.
 */
using System;
using System.IO;

namespace Cobalt.Data {
   /// <summary>
   /// This resource is a hash table that maps string keys to integer values.
   /// </summary>
   public class Index : Resource {
      /// <summary>
      /// heads maps a bucket to the offset of its chain in chains, or -1 for an empty bucket. Each
      /// chain entry is the key's bytes, a zero byte and a four-byte little-endian value; a zero
      /// byte where an entry would start ends the chain.
      /// </summary>
      internal int[] heads;
      internal byte[] chains;

      #region Index Routines
      public bool Contains(string key) {
         int value;
         return TryGetValue(key, out value);
      }

      /// <summary>
      /// A missing key gives -1, the value TryGetValue leaves on failure.
      /// </summary>
      public int this[string key] {
         get {
            int value;
            TryGetValue(key, out value);
            return value;
         }
      }

      public bool TryGetValue(
          string key, out int value) {
         if (string.IsNullOrEmpty(key)) throw new ArgumentException();

         // The hash function combines a bit shift with a subtraction:
         // (x << 5) - x == x * 31.
         uint hash = 0; int i;
         for (i = 0; i < key.Length; ++i) {
            uint c = key[i];
            // Any character at 128 or above switches to hashing the UTF-8 bytes of the whole key.
            // Since ASCII characters equal their UTF-8 bytes, both paths hash the key's UTF-8
            // encoding and agree with the byte overload.
            if (c >= 128) {
               byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(key);
               return TryGetValue(utf8, out value);
            }
            hash = (hash << 5) - hash + c;
         }

         // The bucket is the hash modulo the slot count; key "ab" hashes to 97 * 31 + 98 = 3105,
         // which is bucket 1 with 16 slots.
         i = (int)(hash % (ulong)heads.Length);
         i = heads[i];

         // Stored bytes are compared with key characters in turn. d ends as the difference at the
         // first mismatch, or as 0 with i on the stored byte that matched the key's last
         // character.
         while (i != -1 && i < chains.Length && chains[i] != 0) {
            int d = chains[i] - key[0];
            for (int j = 1; j < key.Length && d == 0; ++j)
               d = chains[++i] - key[j];
            // A match also needs the stored key to end right there, and the value then sits in the
            // four bytes after the terminator. A positive difference means the stored entry sorts
            // after the key, so the walk stops.
            if (d == 0 && chains[i + 1] == 0) {
               value = chains[i + 2] |
                       chains[i + 2 + 1] << 8 |
                       chains[i + 2 + 2] << 16 |
                       chains[i + 2 + 3] << 24;
               return true;
            } else if (d > 0) break;

            // Skip the rest of this entry and its value
            while (chains[i] != 0) ++i;
            // Skipping lands past the terminator and the four value bytes: for entry "ab" at
            // offset 10, i stops on the zero at 12 and moves to 17.
            i += 5;
         }

         value = -1;
         return false;
      }

      public bool TryGetValue(
          byte[] key, int index, int count, out int value) {
         if (key == null || count == 0)
            throw new System.ArgumentException();
         if (index < 0 || count < 0 || key.Length - index < count)
            throw new System.ArgumentOutOfRangeException();

         // The hash function combines a bit shift with a subtraction:
         // (x << 5) - x == x * 31.
         uint hash = 0; int i;
         for (i = 0; i < count; ++i) {
            uint c = key[index + i];
            hash = (hash << 5) - hash + c;
         }

         i = (int)(hash % (ulong)heads.Length);
         i = heads[i];

         // Same walk as the string overload, comparing raw key bytes.
         while (i != -1 && i < chains.Length && chains[i] != 0) {
            int d = chains[i] - key[index];
            for (int j = 1; j < count && d == 0; ++j)
               d = chains[++i] - key[index + j];
            if (d == 0 && chains[i + 1] == 0) {
               value = chains[i + 2] |
                       chains[i + 2 + 1] << 8 |
                       chains[i + 2 + 2] << 16 |
                       chains[i + 2 + 3] << 24;
               return true;
            } else if (d > 0) break;

            // Skip the rest of this entry and its value
            while (chains[i] != 0) ++i;
            i += 5;
         }

         value = -1;
         return false;
      }

      public bool TryGetValue(
          byte[] key, out int value) {
         if (key == null || key.Length == 0)
            throw new ArgumentException();
         return TryGetValue(key, 0, key.Length, out value);
      }
      #endregion
   }

   /// <summary>
   /// A resource loader for index-type resources.
   /// </summary>
   public class IndexLoader : ResourceLoader {
      public override Resource ConstructResource(ResourceInfo info) {
         // The header field at offset 4 is the number of slots in the hash
         // table. Each slot takes four bytes; the rest of the data is the
         // chain block.
         int slots = info.Header.GetInt32(4);
         // The slot count at header offset 4 must fit in the data at four bytes per slot, and the
         // rest becomes the chain block; 1000 data bytes with 50 slots give 200 bytes of heads and
         // 800 of chains.
         if (slots < 0 || info.DataLength < 0 || slots > info.DataLength / 4)
            throw new InvalidDataException("Invalid index header.");
         int chainCapacity = info.DataLength - 4 * slots;
         return new Index { heads = new int[slots], chains = new byte[chainCapacity] };
      }

      public override void LoadResource(Resource res, PackLoader.ResourceStream data) {
         var index = (Index)res;
         // Heads are read first and then chains, together using exactly DataLength bytes, so
         // EndResource has nothing left to drain.
         data.Read(index.heads, 0, index.heads.Length);
         data.Read(index.chains, 0, index.chains.Length);
      }
   }

   /// <summary>
   /// A blob resource holds a fixed number of raw bytes.
   /// </summary>
   public class Blob : Resource {
      // Fields
      private byte[] buffer;
      #region Constructors
      public Blob(int length) { this.buffer = new byte[length]; }
      #endregion

      // Accessor
      public byte[] Buffer { get { return buffer; } }

      // Get Data in Stream
      public MemoryStream GetStream() {
         // The stream wraps the blob's own array rather than a copy, is read-only, and allows
         // GetBuffer.
         return new MemoryStream(buffer, 0, buffer.Length, false, true);
      }
   }

   /// <summary>
   /// A resource loader for blob resources.
   /// </summary>
   /// <remarks>
   /// The resource data is read into the blob's buffer as is.
   /// </remarks>
   public class BlobLoader : ResourceLoader {

      #region Interface
      public override Resource ConstructResource(ResourceInfo info) {
         // The buffer is sized to the resource data length. LoadResource fills all of it with one
         // Read, which ResourceStream loops internally to complete.
         return new Blob(info.DataLength);
      }

      public override void LoadResource(
          Resource res, PackLoader.ResourceStream data) {
         var blob = (Blob)res;
         data.Read(blob.Buffer, 0, blob.Buffer.Length);
      }
      #endregion
   }
}
