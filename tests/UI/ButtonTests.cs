using System.Linq;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>UI containers as a menu script builds them, drawn, hit-tested and clicked through Context.</summary>
    public class ButtonTests
    {
        public static string Draws(GameHarness h)
        {
            return string.Join(" | ", h.Graphics.PresentedDraws.Select(d => d.ToString()));
        }

        // Items start not hit-tested: the menu, the group and each area that takes touches say so.
        [Fact]
        public void AMenuThatHidesItselfInOnUpdateLeavesTheMenusAboveItUpdating()
        {
            using (var h = new GameHarness("game.lua", @"
                for _, name in ipairs({ 'a', 'b', 'c' }) do
                    local m = ui.menu()
                    m.onUpdate = function() record(name) if name == 'b' then m:hide() end end
                    m:show()
                end").Start())
            {
                h.Frames(2);
                Assert.Equal(new[] { "a", "b", "c", "a", "c" }, h.Calls);
            }
        }

        [Fact]
        public void AMenuGroupOfRectangleTextAndButtonImageIsDrawnAndOnlyATouchOverTheImageClicks()
        {
            using (var h = new GameHarness("game.lua", @"
                    data.registerPack('ui.pack', 'ui/')
                    m = ui.menu()
                    m:hitTested(true)
                    g = ui.group()
                    g:offset(100, 50)
                    g:hitTested(true)
                    local r = ui.rectangle()
                    r:size(200, 100)
                    r:hitTested(true)
                    local t = ui.text()
                    t:font('ui/font')
                    t:string('AAA')
                    t:offset(100, 50)
                    b = ui.button()
                    b:offset(300, 0)
                    local area = ui.image()
                    area:sprite('bug', 'ui/atlas')
                    area:hitTested(true)
                    function b:onClick() record('click', tostring(self == b)) g:removeChild(b) end
                    function ui.onTick() if away then b:offset(600, 0) away = nil end end
                    ui.holdRef(b)
                    b:addChild(area)
                    g:addChild(r)
                    g:addChild(t)
                    g:addChild(b)
                    m:addChild(g)
                    m:show()"))
            {
                var pack = new PackWriter();
                pack.AddAtlas("atlas", 2, 2, ("bug", 80, 40));
                pack.Add("font", TestData.Font(pack.Add(null, TestData.Texture(8, 8))));
                h.WriteData("ui.pack", pack.Build());
                h.Start().Frame();
                // The text's three glyphs (4x8 at size 10, drawn at 12) centre on 200,100 at whole-pixel pens.
                Assert.Equal("Triangles 6 texture 1x1 x 100..300 y 50..150 | Triangles 18 texture 8x8 x 189..207.8 y 94..103.6 | " +
                    "Triangles 6 texture 2x2 x 400..480 y 50..90", Draws(h));

                // Down on one frame, up on the next. The button moves away between the first touch's
                // down and up, then its click removes it; later touches are over the plain
                // rectangle, over nothing, and where the button was.
                h.Script.Globals["away"] = true;
                foreach (var touch in new[] { "touch 420 70", "touch 720 70", "touch 150 70", "touch 700 300", "touch 720 70" })
                {
                    h.Frame(touch);
                    h.Frame();
                    if (touch == "touch 420 70")
                        Assert.Empty(h.Calls);
                }
                Assert.Equal(new[] { "click true" }, h.Calls);
                Assert.Equal(2, h.Graphics.PresentedDraws.Count);  // the rectangle and the text
            }
        }

        [Fact]
        public void AClipGroupCullsDrawsAndHitsOutsideItsRectAndBatchStateChangesSplitDraws()
        {
            // The clip group at x 100 clips to 100..150 x 0..50: the button's area reaches past it,
            // an unscissored clip group inside only culls, and a nested clip group outside it is
            // empty after intersection. Each scissor push or pop, and each blend change, ends a draw.
            using (var h = new GameHarness("game.lua", @"
                    local m = ui.menu()
                    m:hitTested(true)
                    local function rect(parent, x, y, w, h)
                        local r = ui.rectangle()
                        r:bounds(x, y, w, h)
                        parent:addChild(r)
                        return r
                    end
                    rect(m, 0, 0, 10, 10)
                    local c = ui.clipGroup()
                    c:offset(100, 0)
                    c:clipRect(0, 0, 50, 50)
                    c:hitTested(true)
                    m:addChild(c)
                    local b = ui.button()
                    function b:onClick() record('click') end
                    c:addChild(b)
                    rect(b, 0, 0, 100, 100):hitTested(true)
                    local cull = ui.clipGroup()
                    cull:doScissor(false)
                    cull:clipRect(0, 0, 10, 10)
                    c:addChild(cull)
                    rect(cull, 20, 20, 5, 5)
                    local outside = ui.clipGroup()
                    outside:clipRect(60, 0, 20, 20)
                    c:addChild(outside)
                    rect(outside, 60, 0, 20, 20)
                    rect(m, 300, 0, 10, 10):blend(ui.solid)
                    rect(m, 400, 0, 10, 10):blend(ui.solid)
                    rect(m, 500, 0, 10, 10)
                    m:show()").Start())
            {
                h.Frame();
                Assert.Equal(
                    "Triangles 6 texture 1x1 x 0..10 y 0..10 | Triangles 12 texture 1x1 x 100..200 y 0..100 | " +
                    "Triangles 12 texture 1x1 x 300..410 y 0..10 | Triangles 6 texture 1x1 x 500..510 y 0..10", Draws(h));

                foreach (var touch in new[] { "touch 180 80", "touch 130 30" })
                {
                    h.Frame(touch);
                    h.Frame();
                }
                Assert.Equal(new[] { "click" }, h.Calls);
            }
        }

        [Fact]
        public void ARotatedStartTurnsTheUiOnScreenAndTouchesBackAndTranslateCoordFollowsItems()
        {
            // Rotated, UI x runs down the 544 pixel screen height from the bottom and UI y along its width.
            using (var h = new GameHarness("game.lua", @"
                    local m = ui.menu()
                    m:hitTested(true)
                    function m:onScreenResized(w, h) record('resized', w, h) end
                    local b = ui.button()
                    b:offset(10, 20)
                    function b:onClick() record('click') end
                    local area = ui.rectangle()
                    area:size(30, 40)
                    area:hitTested(true)
                    b:addChild(area)
                    local g = ui.group()
                    g:offset(100, 50)
                    g:scale(2, 2)
                    local r = ui.rectangle()
                    r:offset(10, 20)
                    r:visible(false)
                    g:addChild(r)
                    m:addChild(b)
                    m:addChild(g)
                    local x, y = ui.translateCoord(1, 1, r, nil)
                    record('coords', ui.screenWidth, ui.screenHeight, x, y, ui.translateCoord(122, 92, nil, r))
                    m:show()").Start(rotate: true))
            {
                h.Frame();
                Assert.Equal("Triangles 6 texture 1x1 x 20..60 y 504..534", Draws(h));

                // 25,45 would be over the button unrotated; 30,520 is over it rotated.
                h.Frame("touch 25 45");
                h.Frame();
                Assert.Equal(new[] { "coords 544 960 122 92 1 1", "resized 544 960" }, h.Calls);
                h.Frame("touch 30 520");
                h.Frame();
                Assert.Equal("click", h.Calls[2]);
            }
        }
    }
}
