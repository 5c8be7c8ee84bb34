using System.IO;
using System.Linq;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>World.Render and Context.Render as GameState runs them, seen as the draws of the presented frame.</summary>
    public class RenderTests
    {
        const string Idle = "function beforeMove() end function afterMove() end function afterUpdate() end";

        [Theory]
        // The level's 40x20 sprite is centred on field (100, 50), y up from the screen centre; the
        // menu's 16x8 image sits between two rectangles, and each texture change ends a draw.
        [InlineData(false, "Triangles 6 texture 2x2 x 560..600 y 212..232 | Triangles 6 texture 1x1 x 10..40 y 10..40 | " +
            "Triangles 6 texture 2x2 x 50..66 y 10..18 | Triangles 6 texture 1x1 x 100..130 y 10..40")]
        // Rotated, field (x, y) is at screen (480 - y, 272 - x) and UI (x, y) at screen (y, 544 - x).
        [InlineData(true, "Triangles 6 texture 2x2 x 420..440 y 152..192 | Triangles 6 texture 1x1 x 10..40 y 504..534 | " +
            "Triangles 6 texture 2x2 x 10..18 y 478..494 | Triangles 6 texture 1x1 x 10..40 y 414..444")]
        public void ALevelSpriteAndAMenuRectangleAndImageAreDrawnWhereTheyStand(bool rotate, string draws)
        {
            using (var h = new GameHarness(
                "game.lua", @"
                    data.registerPack('ui.pack', 'ui/')
                    local m = ui.menu()
                    local function rect(x)
                        local r = ui.rectangle()
                        r:bounds(x, 10, 30, 30)
                        m:addChild(r)
                    end
                    rect(10)
                    local img = ui.image()
                    img:sprite('bug', 'ui/atlas')
                    img:offset(50, 10)
                    m:addChild(img)
                    rect(100)
                    m:show()
                    record('image', img.width, img.height)
                    level.begin('art.lua')",
                "game/art.lua", @"
                    registerDataPack('lvl.pack', 'lvl/')
                    local d = draw.newSprite('lvl/atlas', 'bug')
                    d:pos(100, 50)
                    " + Idle))
            {
                h.WriteData("ui.pack", TestData.SpritePack(16, 8));
                h.WriteData("lvl.pack", TestData.SpritePack(40, 20));
                h.Start(rotate);
                h.Frames(2);
                Assert.Equal(new[] { "image 16 8" }, h.Calls);
                Assert.Equal(draws, ButtonTests.Draws(h));
            }
        }

        [Fact]
        public void AnImageWithASpriteItsSetLacksAndATextGivenAnotherFontHoldNeitherPack()
        {
            // The image finds no "nosuch" in a/atlas, nor the skeleton in d/atlas, and the text moves from
            // b/font to c/font, all four loaded: a, b and d, no longer held, unload over the next three frames.
            using (var h = new GameHarness("game.lua", @"
                    local function preload(n) local p = data.preload(n) p:waitUntilLoaded() p:close() end
                    for _, p in ipairs({ 'a', 'b', 'c', 'd' }) do data.registerPack(p .. '.pack', p .. '/') end
                    img = ui.image() img:sprite('nosuch', 'a/atlas') s = ui.skelAnim() s:source('nosuch', 'd/atlas')
                    t = ui.text() t:font('b/font') preload('b/font') t:font('c/font') preload('c/font')"))
            {
                foreach (var p in new[] { "a", "b", "c", "d" })
                    h.WriteData(p + ".pack", AnimData.Pack());
                h.Start().Frames(3);
                h.RunOuter("for _, n in ipairs({ 'a/atlas', 'b/font', 'c/font', 'd/atlas' }) do record(n, data.preload(n):isLoaded()) end");
                Assert.Equal(new[] { "a/atlas false", "b/font false", "c/font true", "d/atlas false" }, h.Calls);
            }
        }

        [Fact]
        public void TextAndSpritesBeyondOneBatchAreDrawnWhole()
        {
            // A batch holds 1024 quads: a text of 1100 glyphs, and an image whose sprite has one
            // piece over its whole 40x28 then 1099 one-pixel pieces 40 to a row, each come out as a
            // full draw and then the rest.
            var pack = new PackWriter();
            pack.Add("font", TestData.Font(pack.Add(null, TestData.Texture(8, 8))));
            var set = TestData.SpriteSet(pack.Add(null, TestData.Index(("many", 0))), pack.Add(null, TestData.Texture(2, 2)),
                new[] { (40, 28, 0, 0, 1, 1) });
            var data = new MemoryStream();
            var w = new BinaryWriter(data);
            w.Write(set.Data);
            for (int i = 1; i < 1100; i++)
                foreach (var v in new[] { 0, 0, 1, 1, i % 40, i / 40, 1, 1 }) w.Write((ushort)v);
            set.Data = data.ToArray();
            set.Data[8] = 1100 & 0xFF;
            set.Data[9] = 1100 >> 8;
            pack.Add("sprites", set);
            using (var h = new GameHarness("game.lua", @"
                    data.registerPack('ui.pack', 'ui/')
                    local m = ui.menu()
                    local t = ui.text()
                    t:font('ui/font')
                    t:string(string.rep('A', 1100))
                    m:addChild(t)
                    local img = ui.image()
                    img:sprite('many', 'ui/sprites')
                    img:offset(100, 300)
                    m:addChild(img)
                    m:show()"))
            {
                h.WriteData("ui.pack", pack.Build());
                h.Start().Frame();
                Assert.Equal(new[] { "6144 8x8", "456 8x8", "6144 2x2 x 100..140 y 300..328", "456 2x2 x 100..140 y 325..328" },
                    h.Graphics.PresentedDraws.Select(d => d.VertexCount + " " + d.TextureWidth + "x" + d.TextureHeight +
                        (d.TextureWidth == 2 ? $" x {d.MinX}..{d.MaxX} y {d.MinY}..{d.MaxY}" : "")));
            }
        }
    }
}
