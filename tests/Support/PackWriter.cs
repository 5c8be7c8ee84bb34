/*
 * Builds pack files in memory for tests. Add collects resources, each with a class, a 32-byte
 * header, data and an optional export name. Build then lays them out as a header, an export table,
 * a resource table and the resource data. Data of resources before the first one marked not
 * compressed travels in the body, which may be zlib or LZ4 encoded; that resource and all later
 * ones follow raw at 16-byte aligned offsets. Build reads the lists afresh each time, so it can be
 * called again after more Adds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace PopBugs.Tests
{
    /// <summary>Writes a pack in the layout PackLoader and ResourceManager read (GKPC version 6).</summary>
    public class PackWriter
    {
        /// <summary>
        /// Codec numbers, stored in the top four bits of a header word.
        /// </summary>
        public const int None = 0, Zlib = 1, Lz4 = 3;

        class Res { public int Class; public byte[] Header; public byte[] Data; public bool Raw; }
        readonly List<Res> resources = new List<Res>();
        /// <summary>
        /// The ordinal sort fixes the export table order whatever the Add order; a repeated name
        /// makes Add throw.
        /// </summary>
        readonly SortedDictionary<string, int> exports = new SortedDictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Adds a resource and returns its index, the value a reference to it holds.</summary>
        public int Add(string exportName, int resClass, byte[] data, byte[] header = null, bool notCompressed = false)
        {
            // Headers are always 32 bytes: a shorter one is zero-padded, and a missing one is all
            // zeros.
            var h = new byte[32];
            if (header != null) Array.Copy(header, h, header.Length);
            resources.Add(new Res { Class = resClass, Header = h, Data = data, Raw = notCompressed });
            if (exportName != null) exports.Add(exportName, resources.Count - 1);
            // Indexes count from 0 in Add order, whether or not the resource is exported.
            return resources.Count - 1;
        }

        public byte[] Build(int codec = None)
        {
            var body = new MemoryStream();
            var w = new BinaryWriter(body);
            int namesLen = 0;
            foreach (var e in exports)
            {
                var name = Encoding.UTF8.GetBytes(e.Key);
                // Export entry: resource index, name length in bytes, UTF-8 name.
                w.Write(e.Value); w.Write(name.Length); w.Write(name);
                namesLen += name.Length;
            }
            foreach (var r in resources)
            {
                // Resource entry: class, raw flag as 0 or 1, data length, then the 32 header
                // bytes.
                w.Write(r.Class); w.Write(r.Raw ? 1 : 0); w.Write(r.Data.Length); w.Write(r.Header);
            }
            // Compressed resources go into the encoded body; a NotCompressed one ends it, and it and
            // all later ones are stored raw at 16-byte aligned file offsets.
            int firstRaw = resources.FindIndex(r => r.Raw);
            // With Zlib and resources [compressed, raw, compressed], firstRaw is 1: only the first
            // goes in the body, and the third is stored raw too.
            if (firstRaw < 0) firstRaw = resources.Count;
            // With no codec, no data goes into the body and every resource is stored raw and
            // aligned.
            if (codec == None) firstRaw = 0;
            for (int i = 0; i < firstRaw; i++) w.Write(resources[i].Data);

            var file = new MemoryStream();
            var fw = new BinaryWriter(file);
            fw.Write(0x43504B47u); fw.Write(6u); fw.Write(new byte[20]);
            // Codec in bits 28 to 31, so Zlib gives 0x10000000 and Lz4 gives 0x30000000.
            fw.Write((uint)codec << 28);
            fw.Write(exports.Count); fw.Write(namesLen); fw.Write(resources.Count);
            fw.Write(0L);
            byte[] encoded = Encode(body.ToArray(), codec);
            // Only LZ4 records the encoded body length; the other codecs write 0 here.
            fw.Write(codec == Lz4 ? (long)encoded.Length : 0L);
            if (codec == None) fw.Write(body.ToArray());
            else fw.Write(encoded);
            for (int i = firstRaw; i < resources.Count; i++)
            {
                while (file.Length % 16 != 0) fw.Write((byte)0);
                fw.Write(resources[i].Data);
            }
            return file.ToArray();
        }

        static byte[] Encode(byte[] body, int codec)
        {
            if (codec == Zlib)
            {
                var ms = new MemoryStream();
                // Zlib header bytes, then a raw deflate stream. leaveOpen keeps ms readable after
                // the DeflateStream is disposed and flushed.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var d = new DeflateStream(ms, CompressionLevel.Optimal, true)) d.Write(body, 0, body.Length);
                return ms.ToArray();
            }
            if (codec == Lz4)
            {
                // One raw LZ4 block, as Lz4DecoderStream reads it.
                var block = new byte[K4os.Compression.LZ4.LZ4Codec.MaximumOutputSize(body.Length)];
                // The buffer is sized for the worst case, then trimmed to the encoded length.
                int length = K4os.Compression.LZ4.LZ4Codec.Encode(body, 0, body.Length, block, 0, block.Length);
                Array.Resize(ref block, length);
                return block;
            }
            // None returns the body unchanged.
            return body;
        }
    }
}
