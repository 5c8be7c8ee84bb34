using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Cobalt.Data;

namespace PopBugs.Tests
{
    /// <summary>
    /// Byte builders for pack resources, in the layouts the engine's loaders read (jobs.md 5.2-5.9).
    /// A reference argument is the index PackWriter.Add returned for the resource, or -1 for none.
    /// </summary>
    public static class TestData
    {
        /// <summary>A resource: its class id, 32-byte header and data, ready for PackWriter.Add.</summary>
        public sealed class Res
        {
            public int Class;
            public byte[] Header;
            public byte[] Data;
        }

        /// <summary>A property value that links to a resource (by reference) or to a set (by index).</summary>
        public sealed class Link
        {
            public PropertyType Type;
            public int Index;
        }

        // Class ids as GameState registers its loaders (PropertySets = EntitySet, AudioClip = SoundEffect).
        public const int BlobClass = 1, IndexClass = 2, PropertySetsClass = 3, TextureClass = 4,
            SpriteSetClass = 9, FontClass = 10, Skeleton2DClass = 11, AudioClipClass = 13;

        /// <summary>Adds a built resource to the pack; returns its reference index.</summary>
        public static int Add(this PackWriter pack, string exportName, Res res, bool notCompressed = false)
        {
            return pack.Add(exportName, res.Class, res.Data, res.Header, notCompressed);
        }

        /// <summary>Raw bytes.</summary>
        public static Res Blob(byte[] bytes)
        {
            return new Res { Class = BlobClass, Header = new byte[0], Data = bytes };
        }

        /// <summary>UTF-8 text, e.g. a Lua chunk.</summary>
        public static Res Blob(string text)
        {
            return Blob(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>A name → int hash table; one slot per entry.</summary>
        public static Res Index(params (string Key, int Value)[] entries)
        {
            int slots = Math.Max(1, entries.Length);
            var heads = Enumerable.Repeat(-1, slots).ToArray();
            var chains = new MemoryStream();
            var cw = new BinaryWriter(chains);
            foreach (var bucket in entries.GroupBy(e => Hash(e.Key) % (uint)slots))
            {
                heads[bucket.Key] = (int)chains.Length;
                foreach (var e in bucket.OrderBy(e => e.Key, StringComparer.Ordinal))
                {
                    cw.Write(Encoding.UTF8.GetBytes(e.Key)); cw.Write((byte)0); cw.Write(e.Value);
                }
                cw.Write((byte)0);
            }
            return new Res
            {
                Class = IndexClass,
                Header = Bytes(w => { w.Write(0); w.Write(slots); }),
                Data = Bytes(w => { foreach (var h in heads) w.Write(h); w.Write(chains.ToArray()); }),
            };
        }

        static uint Hash(string key)
        {
            uint h = 0;
            foreach (var c in Encoding.UTF8.GetBytes(key)) h = h * 31 + c;
            return h;
        }

        /// <summary>A 2D texture with zero pixels for `levels` levels (format 28 Rgba8, 65 A8, 0x8010-0x8014).</summary>
        public static Res Texture(int width, int height, int levels = 1, int format = 28)
        {
            int bpp = format == 28 ? 4 : format == 65 || format == 0x8013 ? 1 : 2, size = 0;
            for (int i = 0, w = width, h = height; i < levels; i++, w = Math.Max(1, w / 2), h = Math.Max(1, h / 2))
                size += w * h * bpp;
            return new Res
            {
                Class = TextureClass,
                Header = Bytes(w => { w.Write((byte)2); w.Write((ushort)format); w.Write((ushort)0); w.Write((ushort)width); w.Write((ushort)height); w.Write((ushort)levels); }),
                Data = new byte[size],
            };
        }

        /// <summary>
        /// A sprite set: each sprite is one piece, source rect Src on the texture, drawn at W×H; optional
        /// flip books (frame time, sprite numbers) with their name index, and skeleton refs with theirs.
        /// </summary>
        public static Res SpriteSet(int indexRef, int textureRef, (int W, int H, int SrcX, int SrcY, int SrcW, int SrcH)[] sprites,
            int flipIndexRef = -1, (long FrameMicros, int[] Frames)[] flipBooks = null, int skelIndexRef = -1, int[] skeletonRefs = null)
        {
            flipBooks = flipBooks ?? new (long, int[])[0];
            skeletonRefs = skeletonRefs ?? new int[0];
            return new Res
            {
                Class = SpriteSetClass,
                Header = Bytes(w => { w.Write(sprites.Length); w.Write(sprites.Length); w.Write(flipBooks.Length); w.Write(0); w.Write(skeletonRefs.Length); }),
                Data = Bytes(w =>
                {
                    w.Write(indexRef);
                    foreach (var s in sprites) { w.Write(textureRef); w.Write((ushort)1); w.Write((ushort)s.W); w.Write((ushort)s.H); }
                    foreach (var s in sprites)
                        foreach (var v in new[] { s.SrcX, s.SrcY, s.SrcW, s.SrcH, 0, 0, s.W, s.H }) w.Write((ushort)v);
                    if (flipBooks.Length != 0)
                    {
                        w.Write(flipIndexRef);
                        foreach (var f in flipBooks) { w.Write(f.FrameMicros); w.Write((ushort)f.Frames.Length); }
                        foreach (var f in flipBooks) foreach (var i in f.Frames) w.Write(i);
                    }
                    if (skeletonRefs.Length != 0)
                    {
                        w.Write(skelIndexRef);
                        foreach (var r in skeletonRefs) w.Write(r);
                    }
                }),
            };
        }

        /// <summary>
        /// A font with one size and one layer on one sheet: each char of `chars` advances `advance`, and its
        /// glyph is a w×h cell, side by side on the sheet.
        /// </summary>
        public static Res Font(int sheetRef, string chars = "A", float size = 10, float advance = 6, int w = 4, int h = 8)
        {
            var codes = chars.Select(c => (int)c).OrderBy(c => c).ToArray();
            return new Res
            {
                Class = FontClass,
                Header = Bytes(b => { b.Write(codes.Length); b.Write((short)1); b.Write((short)1); b.Write(1); b.Write(0); }),
                Data = Bytes(b =>
                {
                    b.Write(sheetRef);
                    foreach (var c in codes) b.Write(c);
                    b.Write(size); b.Write(size); b.Write(size); b.Write(0f);
                    foreach (var c in codes) { b.Write(0f); b.Write(advance); b.Write(0f); b.Write(0); }
                    for (int i = 0; i < codes.Length; i++)
                        foreach (var v in new[] { 0, 0, 0, i * w, 0, w, h }) b.Write((ushort)v);
                }),
            };
        }

        /// <summary>
        /// A skeleton: one root bone, one slot showing one attachment (sprite `image`, w×h), one animation of
        /// `frames` frames (60/s) turning the bone to `rotation` and fading the slot to alpha 0 (2 keys per
        /// timeline). With `metaRef` (PropertySets) and `eventSet`, an event timeline fires set `eventSet`
        /// at frame `frames / 2`.
        /// </summary>
        public static Res Skeleton(string image, int w, int h, string anim = "walk", int frames = 30, float rotation = 1,
            int metaRef = -1, int eventSet = -1)
        {
            var names = Encoding.UTF8.GetBytes(image + "\0" + anim + "\0");
            int timelines = eventSet < 0 ? 2 : 3;
            return new Res
            {
                Class = Skeleton2DClass,
                Header = Bytes(b =>
                {
                    foreach (var v in new[] { 1, 1, 1, 0, 1, timelines }) b.Write((ushort)v);
                    b.Write(2 * timelines); b.Write((ushort)0); b.Write(0); b.Write(names.Length);
                }),
                Data = Bytes(b =>
                {
                    b.Write((ushort)0xFFFF); Transform(b);
                    b.Write((ushort)0); b.Write((ushort)1); b.Write((ushort)0); b.Write(-1);
                    Transform(b); b.Write((ushort)w); b.Write((ushort)h); b.Write(0);
                    b.Write(metaRef); b.Write(metaRef < 0 ? -1 : eventSet);
                    b.Write(Encoding.UTF8.GetByteCount(image) + 1); b.Write(timelines); b.Write(2 * timelines); b.Write(frames);
                    foreach (var t in new byte[] { 0, 4, 5 }.Take(timelines)) { b.Write(t); b.Write((ushort)0); }
                    Key(b, 0, 0, 0xFFFF, BitConverter.SingleToUInt32Bits(0)); Key(b, frames, 0, 0xFFFF, BitConverter.SingleToUInt32Bits(rotation));
                    Key(b, 0, 1, 0xFFFF, 0xFFFFFFFF); Key(b, frames, 1, 0xFFFF, 0x00FFFFFF);
                    if (eventSet >= 0) { Key(b, 0, 2, 0xFFFE, 0xFFFFFFFF); Key(b, frames / 2, 2, 0xFFFE, 0x80000000u | (uint)eventSet); }
                    b.Write(names);
                }),
            };
        }

        static void Transform(BinaryWriter b)
        {
            b.Write(0f); b.Write(0f); b.Write(1f); b.Write(1f); b.Write(0f);
        }

        static void Key(BinaryWriter b, int frame, int timeline, int blend, uint value)
        {
            b.Write(frame); b.Write((ushort)timeline); b.Write((ushort)blend); b.Write(value);
        }

        /// <summary>A mono 16-bit PCM clip of silent samples.</summary>
        public static Res AudioClip(int numSamples, int sampleRate = 8000)
        {
            return new Res
            {
                Class = AudioClipClass,
                Header = Bytes(b => { b.Write((byte)0); b.Write((byte)1); b.Write((ushort)sampleRate); b.Write(numSamples); }),
                Data = new byte[numSamples * 2],
            };
        }

        /// <summary>A value linking to a resource, by its reference index.</summary>
        public static Link Resource(int resRef) { return new Link { Type = PropertyType.Resource, Index = resRef }; }

        /// <summary>A value linking to another set of the same resource, by its index.</summary>
        public static Link Set(int setIndex) { return new Link { Type = PropertyType.PropertySet, Index = setIndex }; }

        /// <summary>
        /// Property sets; a value is a string ("" is stored as the empty-string marker), int, float, bool or
        /// Link. Values are sorted by name here.
        /// </summary>
        public static Res PropertySets(params (string Name, object Value)[][] sets)
        {
            var blob = new MemoryStream();
            var offsets = new Dictionary<string, int>(StringComparer.Ordinal);
            Func<string, uint> str = s =>
            {
                if (!offsets.TryGetValue(s, out int o))
                {
                    offsets[s] = o = (int)blob.Length;
                    blob.Write(Encoding.UTF8.GetBytes(s + "\0"));
                }
                return (uint)o;
            };
            var ranges = new List<uint>();
            var values = new List<uint>();
            var refs = new List<int>();
            foreach (var set in sets)
            {
                ranges.Add((uint)(values.Count / 2) | (uint)set.Length << 22);
                foreach (var (name, value) in set.OrderBy(v => v.Name, StringComparer.Ordinal))
                {
                    var link = value as Link;
                    var type = value is string ? PropertyType.String : value is int ? PropertyType.Int1
                        : value is float ? PropertyType.Float : value is bool ? PropertyType.Bool : link.Type;
                    uint data = value is string s ? (s == "" ? uint.MaxValue : str(s)) : value is int i ? (uint)i
                        : value is float f ? BitConverter.SingleToUInt32Bits(f) : value is bool bl ? (bl ? 1u : 0u)
                        : link.Type == PropertyType.Resource ? (uint)refs.Count : (uint)link.Index;
                    if (link != null && link.Type == PropertyType.Resource) refs.Add(link.Index);
                    values.Add(str(name) | (uint)type << 24);
                    values.Add(data);
                }
            }
            return new Res
            {
                Class = PropertySetsClass,
                Header = Bytes(b => { b.Write(sets.Length); b.Write(values.Count / 2); b.Write((int)blob.Length); b.Write(0); b.Write(refs.Count); }),
                Data = Bytes(b =>
                {
                    foreach (var v in ranges.Concat(values)) b.Write(v);
                    b.Write(blob.ToArray());
                    foreach (var r in refs) b.Write(r);
                }),
            };
        }

        /// <summary>A menu: set 0 holds "script" → the Lua chunk blob and "sprites" → the sprite set.</summary>
        public static Res Menu(int scriptRef, int spritesRef)
        {
            return PropertySets(new (string, object)[] { ("script", Resource(scriptRef)), ("sprites", Resource(spritesRef)) });
        }

        /// <summary>Event data that World turns into onPlaySound(sound): set 0 { Target → set 1, string = sound }, set 1 { Name = "playSound" }.</summary>
        public static Res SoundEvent(string sound)
        {
            return PropertySets(new (string, object)[] { ("Target", Set(1)), ("string", sound) }, new (string, object)[] { ("Name", "playSound") });
        }

        /// <summary>
        /// Adds a texW×texH texture, a name index and a sprite set exported as `setName`, each sprite
        /// (name, drawn size) showing the whole texture; returns the sprite set's reference.
        /// </summary>
        public static int AddAtlas(this PackWriter pack, string setName, int texW, int texH, params (string Name, int W, int H)[] sprites)
        {
            int tex = pack.Add(null, Texture(texW, texH));
            int index = pack.Add(null, Index(sprites.Select((s, i) => (s.Name, i)).ToArray()));
            return pack.Add(setName, SpriteSet(index, tex, sprites.Select(s => (s.W, s.H, 0, 0, texW, texH)).ToArray()));
        }

        /// <summary>Adds a menu exported as `exportName` running `lua` with the given sprite set; returns its reference.</summary>
        public static int AddMenu(this PackWriter pack, string exportName, string lua, int spritesRef)
        {
            return pack.Add(exportName, Menu(pack.Add(null, Blob(lua)), spritesRef));
        }

        /// <summary>A whole pack: sprite set `setName` holding sprite `spriteName` of w×h on a 2×2 texture.</summary>
        public static byte[] SpritePack(int w, int h, string setName = "atlas", string spriteName = "bug", int codec = PackWriter.None)
        {
            var pack = new PackWriter();
            pack.AddAtlas(setName, 2, 2, (spriteName, w, h));
            return pack.Build(codec);
        }

        static byte[] Bytes(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            write(new BinaryWriter(ms));
            return ms.ToArray();
        }
    }
}
