/*
 * Builds pack files in memory with PackWriter, writes them into a GameHarness data folder and
 * loads them through the Lua calls the game makes (ui.loadMenuFromFile, data.registerPack,
 * data.preload, registerDataPack), then checks the loaded resources from C#. AllPack supplies one
 * resource of each class plus a default menu, and Registered starts a game that has already
 * registered it under x/. Field and Find read private GameState state by reflection, so they only
 * work after Start has run. h.Calls holds each record call as its arguments joined by spaces, in
 * call order, which is what every assertion compares against.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Cobalt.Audio;
using Cobalt.Data;
using Cobalt.Render;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>Packs as the game loads them: ui.loadMenuFromFile (PackLoader), data.registerPack/preload and registerDataPack (ResourceManager).</summary>
    public class PackTests
    {
        /// <summary>
        /// The resource names AllPack adds, in alphabetical order; the codec theory maps them to a
        /// type array in this same order, so both lists must change together.
        /// </summary>
        static readonly string[] Names = { "atlas", "blob", "font", "names", "props", "skel", "snd", "tex" };

        /// <summary>One resource of every class, and the default menu whose chunk records that it ran.</summary>
        static byte[] AllPack(int codec = PackWriter.None)
        {
            // Add returns a handle that later resources use to refer back to an earlier one, as
            // the sprite set, font and property sets do with tex.
            var p = new PackWriter();
            int tex = p.Add("tex", TestData.Texture(2, 2));
            // Four keys with values 0 to 3 in insertion order; the index test expects exactly
            // these values back.
            int names = p.Add("names", TestData.Index(("bug", 0), ("fly", 1), ("ant", 2), ("bee", 3)));
            // Each tuple gives sprite size then source rect: bug's (40, 30, ...) comes back as
            // size 40 x 30, and fly's (1, 1, 1, 0, 1, 1) as a single piece with source (1, 0, 1,
            // 1).
            int atlas = p.Add("atlas", TestData.SpriteSet(names, tex, new[] { (40, 30, 0, 0, 2, 2), (1, 1, 1, 0, 1, 1), (2, 2, 0, 0, 2, 2), (3, 3, 0, 0, 2, 2) }));
            // Glyphs B and A with advance 6 and size 10, so the font test's "ABA" measures 3 × 6 =
            // 18 wide and 10 high.
            p.Add("font", TestData.Font(tex, "BA", size: 10, advance: 6));
            // 30 frames of walk play for 0.5 seconds in the skeleton test.
            p.Add("skel", TestData.Skeleton("bug", 40, 30, "walk", frames: 30, rotation: 1));
            // 800 samples at 8000 per second give the 0.1-second duration the audio test expects.
            p.Add("snd", TestData.AudioClip(800, 8000));
            p.Add("blob", TestData.Blob(new byte[] { 1, 2, 3 }));
            // The first set links to the second through Set(1) and to the texture through
            // Resource(tex); the second holds the Bool that the property test reaches through
            // child.
            p.Add("props", TestData.PropertySets(
                new (string, object)[] { ("title", "Pop"), ("empty", ""), ("count", 7), ("child", TestData.Set(1)), ("sheet", TestData.Resource(tex)) },
                new (string, object)[] { ("title", "Pop"), ("on", true) }));
            // The menu script records its argument's type, and the codec theory expects "menu
            // table" as the first call.
            p.AddMenu("<default>", "local m = ... record('menu', type(m))", atlas);
            return p.Build(codec);
        }

        static T Field<T>(GameHarness h, string name)
        {
            // GetField returns null for an unknown name, and calling GetValue on that null throws
            // a NullReferenceException, so a renamed field fails here.
            return (T)typeof(GameState).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Game);
        }

        internal static T Find<T>(GameHarness h, string name) where T : Resource
        {
            // The cast throws InvalidCastException when the named resource has another class,
            // which makes each typed lookup an implicit type check as well.
            return (T)Field<ResourceManager>(h, "resManager").Find(name).GetResource();
        }

        /// <summary>The game with AllPack at all.pack, registered under prefix x/.</summary>
        static GameHarness Registered(string lua = "")
        {
            // The registration result is always the first recorded call ("true"), which is why
            // later tests index Calls past it.
            var h = new GameHarness("game.lua", "record(tostring(data.registerPack('all.pack', 'x/'))) " + lua);
            h.WriteData("all.pack", AllPack());
            return h.Start();
        }

        /// <summary>
        /// The same pack is built uncompressed, with zlib and with LZ4, and every path must load it
        /// identically.
        /// </summary>
        [Theory]
        [InlineData(PackWriter.None)]
        [InlineData(PackWriter.Zlib)]
        [InlineData(PackWriter.Lz4)]
        public void APackLoadsThroughPackLoaderAndResourceManagerWithEachCodec(int codec)
        {
            using (var h = new GameHarness("game.lua", @"
                ui.loadMenuFromFile('all.pack')
                record(tostring(data.registerPack('all.pack', 'x/')))
                local p = data.preload('x/blob')
                record(tostring(p:isLoaded()), tostring(p:waitUntilLoaded()))
                record(tostring(data.preload('x/nothing')))"))
            {
                h.WriteData("all.pack", AllPack(codec));
                h.Start();
                // In order: the default menu ran and got a table, registration succeeded, the
                // preload was not yet loaded but finished on waiting, and an unknown name gives
                // nil rather than a handle.
                Assert.Equal(new[] { "menu table", "true", "false true", "nil" }, h.Calls);
                Pack pack;
                using (var f = File.OpenRead(h.DataPath("all.pack")))
                    pack = Field<PackLoader>(h, "packLoader").Load(f);
                var types = new[] { typeof(SpriteSet), typeof(Blob), typeof(Font), typeof(Cobalt.Data.Index), typeof(PropertySets), typeof(Skeleton2D), typeof(AudioClip), typeof(Cobalt.Render.Texture2D) };
                Assert.Equal(types, Names.Select(n => pack.Find(n).GetType()));
                // The resource manager finds the same classes under the x/ prefix.
                Assert.Equal(types, Names.Select(n => Find<Resource>(h, "x/" + n).GetType()));
                Assert.Equal(new byte[] { 1, 2, 3 }, Find<Blob>(h, "x/blob").Buffer);
                // The prefix belongs only to the registration; the pack itself knows its names
                // unprefixed.
                Assert.Null(pack.Find("x/blob"));
            }
        }

        [Fact]
        public void LoadMenuFromFileOfAMissingFileGivesNil()
        {
            // A missing pack file gives nil to Lua instead of raising an error.
            using (var h = new GameHarness("game.lua", "record(tostring(ui.loadMenuFromFile('nosuch.pack')))").Start())
                Assert.Equal(new[] { "nil" }, h.Calls);
        }

        [Fact]
        public void IndexFindsEveryKeyAlsoInASharedBucketAndMissesPrefixesAndExtensions()
        {
            using (var h = Registered())
            {
                // With 4 slots "ant" and "fly" share a bucket, sorted ant, fly.
                var index = Find<Cobalt.Data.Index>(h, "x/names");
                // -9 marks a key that was not found, so a miss shows up as a wrong value in the
                // sequence.
                Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { "bug", "fly", "ant", "bee" }.Select(k => index.TryGetValue(k, out int v) ? v : -9));
                // Prefixes, longer words and an absent key must all miss, so lookup compares whole
                // keys.
                Assert.All(new[] { "bu", "bugs", "an", "flyer", "cat" }, k => Assert.False(index.Contains(k)));
            }
        }

        [Fact]
        public void PropertySetsGiveStringsNumbersLinksAndTheEmptyString()
        {
            using (var h = Registered())
            {
                var sets = Find<PropertySets>(h, "x/props");
                // Index 0 is the first set passed to PropertySets; the second set is reached only
                // through the child link.
                var set = sets[0];
                Assert.Equal(2, sets.Count);
                Assert.Equal("Pop", set["title"].AsString());
                Assert.Equal("", set["empty"].AsString());
                // 7 is stored with PropertyType.Int1.
                Assert.Equal(PropertyType.Int1, set["count"].PropertyType);
                Assert.Equal(PropertyType.Bool, set["child"].AsPropertySet()["on"].PropertyType);
                Assert.Equal("Pop", set["child"].AsPropertySet()["title"].AsString());
                Assert.Same(Find<Resource>(h, "x/tex"), set["sheet"].AsResource());
                // An absent key yields a Nil property rather than throwing.
                Assert.Equal(PropertyType.Nil, set["missing"].PropertyType);
            }
        }

        [Fact]
        public void TextureKeepsItsSizeAndLoadsMipsOnlyForTheFullChainBaseIncluded()
        {
            var p = new PackWriter();
            p.Add("one", TestData.Texture(4, 2));
            // A 4 × 2 base with 3 levels is the full chain 4 × 2, 2 × 1, 1 × 1, so all three
            // levels load.
            p.Add("full", TestData.Texture(4, 2, levels: 3));
            // Two levels stop short of the 1 × 1 end of the chain, so only the base is kept, as
            // the assertion on part shows.
            p.Add("part", TestData.Texture(4, 2, levels: 2));
            // A texture of another format and an odd width must still report its width of 3.
            p.Add("a8", TestData.Texture(3, 1, levels: 1, format: 65));
            using (var h = new GameHarness("game.lua", "data.registerPack('t.pack', 't/')"))
            {
                h.WriteData("t.pack", p.Build());
                h.Start();
                var full = Find<Cobalt.Render.Texture2D>(h, "t/full");
                Assert.Equal((4, 2, 3), (full.Width, full.Height, full.NumLevels));
                Assert.Equal(1, Find<Cobalt.Render.Texture2D>(h, "t/one").NumLevels);
                Assert.Equal(1, Find<Cobalt.Render.Texture2D>(h, "t/part").NumLevels);
                Assert.Equal(3, Find<Cobalt.Render.Texture2D>(h, "t/a8").Width);
            }
        }

        [Fact]
        public void SpriteSetFindsSpritesByNameWithTheirTextureAndRects()
        {
            using (var h = Registered())
            {
                var set = Find<SpriteSet>(h, "x/atlas");
                var fly = set.FindSprite("fly");
                Assert.Equal((40, 30), (set.FindSprite("bug").Size.Width, set.FindSprite("bug").Size.Height));
                // The sprite's sheet is the same instance that the resource manager holds for
                // x/tex, not a copy.
                Assert.Same(Find<Resource>(h, "x/tex"), fly.Sheet);
                var piece = fly.Pieces.Single();
                Assert.Equal((1, 0, 1, 1), (piece.Source.X, piece.Source.Y, piece.Source.Width, piece.Source.Height));
                Assert.Null(set.FindSprite("moth"));
            }
        }

        [Fact]
        public void FontMeasuresTextByItsAdvanceAndLineHeight()
        {
            // Calls[0] is the registration's "true", so the measurement is Calls[1]: 3 glyphs ×
            // advance 6 = 18 wide and 10 high.
            using (var h = Registered("local t = ui.text() t:font('x/font') t:textSize(10) t:string('ABA') local w, hh = t:measure() record(w, hh)"))
                Assert.Equal("18 10", h.Calls[1]);
        }

        [Fact]
        public void SkeletonAnimationHasItsLengthAndKeysDriveThePose()
        {
            using (var h = Registered())
            {
                var skel = Find<Skeleton2D>(h, "x/skel");
                Assert.Equal("bug", skel.AttachmentInfos[0].ImageName.ToString());
                var pose = skel.CreatePose();
                var player = skel.CreateAnimationPlayer(pose, "walk");
                // 30 frames over 0.5 seconds.
                Assert.Equal(TimeSpan.FromSeconds(0.5), player.AnimationLength);
                // A quarter second is halfway through the animation; the slot's alpha must then
                // lie between 120 and 135.
                player.AnimationTime = TimeSpan.FromSeconds(0.25);
                Assert.InRange(pose.SlotStates[0].Color.A, 120, 135);
            }
        }

        [Fact]
        public void AudioClipBecomesAWaveOfItsSamples()
        {
            using (var h = Registered())
            {
                var clip = Find<AudioClip>(h, "x/snd");
                // 800 samples / 8000 Hz = 0.1 s, both for the clip and for a player created from
                // its PsSound.
                Assert.Equal(TimeSpan.FromSeconds(0.1), clip.Duration);
                Assert.Equal(0.1, clip.PsSound.CreatePlayer().Duration, 6);
            }
        }

        [Fact]
        public void ALevelRegistersItsPackAndDrawsItsSprites()
        {
            using (var h = new GameHarness(
                "game.lua", "level.callbacks.report = function(...) record(...) end level.begin('lv.lua')",
                "game/lv.lua", @"
                    registerDataPack('lv.pack', 'lv/')
                    callOut('report', type(draw.newSprite('lv/atlas', 'bug')), type(draw.newSprite('lv/atlas', 'moth')))
                    function beforeMove() end function afterMove() end function afterUpdate() end"))
            {
                h.WriteData("lv.pack", TestData.SpritePack(40, 30));
                h.Start();
                // Three frames let the level draw before the presented draws are inspected.
                h.Frames(3);
                // The known sprite gives a table and the absent one gives nil, reported through
                // the outer callback.
                Assert.Equal(new[] { "table nil" }, h.Calls);
                Assert.Contains(h.Graphics.PresentedDraws, d => d.TextureWidth == 2 && d.TextureHeight == 2);
            }
        }
    
        [Fact]
        public void AStoredResourceAfterAnLz4BodyIsReadRawFromWhereTheBlockEnds()
        {
            // The raw blob spans two read-ahead chunks; the index after it is raw and aligned too.
            var big = Enumerable.Range(0, 0x10005).Select(i => (byte)(i * 7 + i / 251)).ToArray();
            var p = new PackWriter();
            // Blob a is compressed into the LZ4 block; b is stored raw after it.
            p.Add("a", TestData.Blob("in the block"));
            p.Add("b", TestData.Blob(big), notCompressed: true);
            p.Add("c", TestData.Index(("k", 5)));
            using (var h = new GameHarness("game.lua", "data.registerPack('z.pack', 'z/') record(tostring(data.preload('z/a'):waitUntilLoaded()))"))
            {
                // Only LZ4 is exercised here, since the block end decides where the raw bytes
                // start.
                h.WriteData("z.pack", p.Build(PackWriter.Lz4));
                h.Start();
                // Waiting on a must complete even though b after it is large and raw.
                Assert.Equal(new[] { "true" }, h.Calls);
                Assert.Equal("in the block", System.Text.Encoding.UTF8.GetString(Find<Blob>(h, "z/a").Buffer));
                Assert.Equal(big, Find<Blob>(h, "z/b").Buffer);
                // c follows the raw blob, so a wrong read position after b would corrupt this
                // lookup.
                Assert.Equal(5, Find<Cobalt.Data.Index>(h, "z/c")["k"]);
            }
        }

        [Fact]
        public void ABackgroundLoadSpreadsOverFramesAndACancelledOneStopsAndCanRestart()
        {
            // One loader step per frame: begin, headers, construct, then a resource; the preload is
            // closed in the middle of loading resources, and a new one loads the pack again.
            using (var h = Registered(@"
                local n, p, q = 0
                ui.onTick = function()
                    n = n + 1
                    if n == 1 then p = data.preload('x/blob') end
                    if n == 4 then record('loading', tostring(p:isLoaded())) end
                    if n == 5 then p:close() end
                    if n == 7 then q = data.preload('x/blob') record('again', tostring(q:isLoaded())) end
                    if n == 40 then record('later', tostring(q:isLoaded())) end
                end"))
            {
                // Forty frames are needed so that the tick at n == 40 runs.
                h.Frames(40);
                // "true" is the registration; loading is still unfinished at tick 4, the new
                // preload at tick 7 is a fresh load and not yet done, and it finishes before tick
                // 40.
                Assert.Equal(new[] { "true", "loading false", "again false", "later true" }, h.Calls);
                // The restarted load produces the full blob bytes, not a partial result left over
                // from the cancelled one.
                Assert.Equal(new byte[] { 1, 2, 3 }, Find<Blob>(h, "x/blob").Buffer);
            }
        }

        [Fact]
        public void APreloadTakenAgainBeforeACancelRunsLetsTheLoadFinish()
        {
            using (var h = Registered(@"
                local n, p, q = 0
                ui.onTick = function()
                    n = n + 1
                    if n == 1 then p = data.preload('x/blob') end
                    if n == 5 then p:close() q = data.preload('x/blob') end
                    if n == 40 then record(tostring(q:isLoaded()), tostring(q:waitUntilLoaded())) end
                end"))
            {
                h.Frames(40);
                // After registration's "true", the second preload has finished by tick 40 and
                // waiting on it also returns true.
                Assert.Equal(new[] { "true", "true true" }, h.Calls);
            }
        }

        [Fact]
        public void APackWithoutResourcesLoads()
        {
            using (var h = new GameHarness("game.lua", "data.registerPack('e.pack', 'e/') record(tostring(data.preloadPack('e.pack'):waitUntilLoaded()))"))
            {
                // A pack built with nothing added must still register and finish preloading.
                h.WriteData("e.pack", new PackWriter().Build());
                h.Start();
                Assert.Equal(new[] { "true" }, h.Calls);
            }
        }

        [Fact]
        public void AZlibPatchUnpacksItsRegularFilesFromWhereTheCompressedPartEnds()
        {
            // Header, then the special files as one zlib stream of the length at offset 48, then the regular files.
            Func<string, string, byte[]> entry = (path, text) =>
            {
                byte[] p = Encoding.UTF8.GetBytes(path), d = Encoding.UTF8.GetBytes(text);
                // Each entry is the data length, then the path length, each as a 4-byte int from
                // BitConverter, then the path bytes and the data bytes.
                return BitConverter.GetBytes(d.Length).Concat(BitConverter.GetBytes(p.Length)).Concat(p).Concat(d).ToArray();
            };
            var zlib = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after disposing the ZLibStream, which
            // flushes the compressed data, so that Length and ToArray below see all of it.
            using (var z = new ZLibStream(zlib, CompressionLevel.Optimal, true)) z.Write(entry("a.txt", "alpha"));
            var patch = new MemoryStream();
            var w = new BinaryWriter(patch);
            // Magic and version, then 20 zero bytes of header.
            w.Write(PatchFile.Magic); w.Write(PatchFile.Version); w.Write(new byte[20]);
            // The codec and the other header fields, ending with the compressed length as a long.
            w.Write(PackWriter.Zlib); w.Write(1); w.Write(1); w.Write(0L); w.Write(zlib.Length);
            // a.txt goes inside the zlib stream; sub/b.txt is a regular entry written uncompressed
            // after it.
            w.Write(zlib.ToArray()); w.Write(entry("sub/b.txt", "beta"));
            // Rewinds so that Unpack reads from the start of the header.
            patch.Position = 0;
            // A fresh directory for each run, so leftovers from other runs cannot satisfy the
            // assertions.
            string dir = Path.Combine(Path.GetTempPath(), "patch-" + Guid.NewGuid().ToString("N"));
            try
            {
                PatchFile.Unpack(patch, dir);
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(dir, "a.txt")));
                // The nested path shows that Unpack creates subdirectories for the regular files.
                Assert.Equal("beta", File.ReadAllText(Path.Combine(dir, "sub", "b.txt")));
            }
            finally
            {
                // Recursive delete in finally removes the extracted files even when an assertion
                // fails.
                Directory.Delete(dir, true);
            }
        }

        [Fact]
        public void RegisteringReportsAMissingPackAndRejectsAnotherPrefixOrAClashingName()
        {
            // Every game registers all.pack under x/ first and has a second file with identical
            // contents, copy.pack.
            Func<string, GameHarness> game = lua =>
            {
                var g = new GameHarness("game.lua", "record(tostring(data.registerPack('all.pack', 'x/'))) " + lua);
                g.WriteData("all.pack", AllPack());
                g.WriteData("copy.pack", AllPack());
                return g;
            };
            using (var h = game(@"
                record(tostring(data.registerPack('none.pack', 'n/')), tostring(data.registerPack('all.pack', 'x/')))
                record(tostring(data.registerPack('copy.pack', 'y/')), tostring(data.preload('y/tex'):waitUntilLoaded()))").Start())
                Assert.Equal(new[] { "true", "false true", "true true" }, h.Calls);
            // The same pack under a second prefix is rejected, and the error comes out of Start as
            // InvalidOperationException.
            using (var h = game("data.registerPack('all.pack', 'y/')"))
                Assert.Throws<InvalidOperationException>(() => h.Start());
            // A different pack whose names clash with x/ under the same prefix is rejected too.
            using (var h = game("data.registerPack('copy.pack', 'x/')"))
                Assert.Throws<InvalidOperationException>(() => h.Start());
        }
    }
}
