using System;
using System.IO;
using System.Text;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// UI skeletons over "sk/atlas" (sprites bug 40x2 and alt 20x2) and its skeleton "turn": one bone
    /// and two slots on it, showing bug then alt. Its 0.5 s animation "turn" holds the bone a quarter
    /// turn clockwise (y up) and, from frame 0, draws alt first; at its end it restores the order.
    /// </summary>
    public class SkeletonTests
    {
        static GameHarness Game(string lua)
        {
            var p = new PackWriter();
            int tex = p.Add(null, TestData.Texture(2, 2));
            int names = p.Add(null, TestData.Index(("bug", 0), ("alt", 1)));
            int skel = p.Add(null, Turn());
            int skels = p.Add(null, TestData.Index(("turn", 0)));
            p.Add("atlas", TestData.SpriteSet(names, tex, new[] { (40, 2, 0, 0, 2, 2), (20, 2, 0, 0, 2, 2) }, skelIndexRef: skels, skeletonRefs: new[] { skel }));
            var h = new GameHarness("game.lua", "data.registerPack('sk.pack', 'sk/') m = ui.menu() m:show() " + lua);
            h.WriteData("sk.pack", p.Build());
            return h.Start();
        }

        static TestData.Res Turn()
        {
            var names = Encoding.UTF8.GetBytes("bug\0alt\0turn\0");
            uint quarter = BitConverter.SingleToUInt32Bits((float)(-Math.PI / 2));
            var header = new MemoryStream();
            var hw = new BinaryWriter(header);
            foreach (var v in new[] { 1, 2, 2, 0, 1, 2 }) hw.Write((ushort)v);
            hw.Write(4); hw.Write((ushort)0); hw.Write(0); hw.Write(names.Length);
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            Action transform = () => { w.Write(0f); w.Write(0f); w.Write(1f); w.Write(1f); w.Write(0f); };
            w.Write((ushort)0xFFFF); transform();
            for (int i = 0; i < 2; i++) { w.Write((ushort)0); w.Write((ushort)1); w.Write((ushort)0); w.Write(-1); }
            transform(); w.Write((ushort)40); w.Write((ushort)2); w.Write(0);
            transform(); w.Write((ushort)20); w.Write((ushort)2); w.Write(4);
            w.Write(-1); w.Write(-1);
            w.Write(8); w.Write(2); w.Write(4); w.Write(30);
            w.Write((byte)0); w.Write((ushort)0); w.Write((byte)6); w.Write((ushort)0);
            // Rotation keys, then draw order keys: slot 1 one place back (before slot 0), then the default order.
            foreach (var (frame, timeline, value) in new[] { (0, 0, quarter), (30, 0, quarter), (0, 1, 0xFFFF0001u), (30, 1, 0xFFFFFFFFu) })
            {
                w.Write(frame); w.Write((ushort)timeline); w.Write((ushort)(timeline == 0 ? 0xFFFF : 0xFFFE)); w.Write(value);
            }
            w.Write(names);
            return new TestData.Res { Class = TestData.Skeleton2DClass, Header = header.ToArray(), Data = data.ToArray() };
        }

        [Fact]
        public void ASkelMultiAnimShowsItsAnimationsFirstFrameAndKeepsItsDrawOrderWhenSetBack()
        {
            using (var h = Game("z = ui.skelMultiAnim() z:source('turn', 'sk/atlas') z:offset(100, 100) m:addChild(z) record(z:playTime('turn'))"))
            {
                // Never played, the animation stands at its first frame: both sprites hang down
                // from the bone, not along it as in the rest pose.
                h.Frame();
                Assert.Equal("2 12 x 100..102 y 100..140", h.DrawList());
                // Set back in time, the frame-0 reorder is undone and done again: both still drawn.
                h.RunOuter("z:playTime('turn', 0.25) z:playTime('turn', 0.1) record(z:playTime('turn'))");
                h.Frame();
                Assert.Equal("2 12 x 100..102 y 100..140", h.DrawList());
                Assert.Equal(new[] { "0", "0.1" }, h.Calls);
            }
        }

        [Fact]
        public void AGroupOnASlotTurnsWithItsBoneClockwise()
        {
            // Alt is drawn first, then the group on bug's slot, then bug. The 20x3 rectangle lies
            // along the group's x axis, which the bone turns to point down as the sprites do.
            using (var h = Game(@"
                s = ui.skelAnim() s:source('turn', 'sk/atlas') s:idleAnim('turn') s:offset(100, 100) m:addChild(s)
                local r = ui.rectangle() r:size(20, 3) s:attachGroup('bug'):addChild(r)"))
            {
                h.Frames(2);
                Assert.Equal("2 6 x 100..102 y 100..120 | 1 6 x 97..100 y 100..120 | 2 6 x 100..102 y 100..140", h.DrawList());
            }
        }
    }
}
