using System;
using System.Diagnostics;
using System.Linq;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// Level drawables as World.Render draws them: field (x, y) is screen pixel (480 + x, 272 - y);
    /// each texture change ends a draw, so the texture width tells the drawables apart.
    /// </summary>
    public class LevelDrawTests
    {
        [Fact]
        public void ASpriteFollowsItsMobTakesItsTransformAndDestroyCallsOnDestroy()
        {
            using (var h = AnimData.Game("", @"
                local m = mob.new() m:pos(100, 50)
                local a = draw.newSprite('lvl/t4', 'bug')
                a:attachment(m)
                local b = draw.newSprite('lvl/t8', 'bug')
                b:pos(-100, 0) b:scale(2) b:rot(90) b:tint(0x808080ff) b:tint(1, 0.5, 0.5) b:alpha(0.5)
                b.onDestroy = function(self) callOut('r', 'gone', self == b) end
                callOut('r', draw.newSprite('lvl/t4', 'nosuch') == nil)
                callbacks.step = function() m:pos(-50, -20) m:rot(90) b:destroy() end"))
            {
                // The 10x6 sprites are centred on their origins: b, scaled 2 and turned 90 degrees,
                // is 12x20 and, free, goes behind a, which stands on the mob at (100, 50). Then a
                // follows the mob to (-50, -20) and its quarter turn, and b is gone.
                h.Frames(2);
                Assert.Equal("8 6 x 374..386 y 262..282 | 4 6 x 575..585 y 219..225", h.DrawList());
                h.RunOuter("level.callIn('step')");
                h.Frames(2);
                Assert.Equal("4 6 x 427..433 y 287..297", h.DrawList());
                Assert.Equal(new[] { "true", "gone true" }, h.Calls);
            }
        }

        [Fact]
        public void DrawablesSortByLayerThenByMobHeightWithFreeOnesBehindAndTiesKeepTheirOrder()
        {
            using (var h = AnimData.Game("", @"
                local function at(h) local m = mob.new() m:height(h) return m end
                local hi = draw.newSprite('lvl/t4', 'bug') hi:attachment(at(5))
                local free1 = draw.newSprite('lvl/t8', 'bug')
                local lo = draw.newSprite('lvl/t16', 'bug') lo:attachment(at(1))
                local free2 = draw.newSprite('lvl/atlas', 'bug')
                local back = draw.newSprite('lvl/t32', 'bug')
                callOut('r', back:layer(-1), hi:layer(99), hi:layer(), lo:layer(-99))
                lo:layer(0) hi:layer(0)"))
            {
                // Layer -1 first; then on layer 0 the free ones in the order they were made, then
                // those on mobs, lowest first. Layers clamp to -31..32.
                for (int i = 0; i < 3; i++)
                {
                    h.Frame();
                    Assert.Equal("32 8 2 16 4", string.Join(" ", h.Graphics.PresentedDraws.Select(d => d.TextureWidth)));
                }
                Assert.Equal(new[] { "-1 32 32 -31" }, h.Calls);
            }
        }

        [Fact]
        public void ASkeletonPlaysCutsQueuesAndLoopsOnItsOwnClockAndQueueDestroyEndsIt()
        {
            // The 40x2 sprite hangs off the bone at the field origin; "walk" turns it from 0 to 90
            // degrees in 0.5 s. While paused the clock stands at 0, so a negative delay puts a
            // playing entry part-way through.
            using (var h = AnimData.Game("", @"
                local d = draw.newSkeleton('lvl/skel', 'lvl/atlas')
                d:pause()
                d.onDestroy = function() callOut('r', 'gone') end
                d.onPlaySound = function(self, name) callOut('r', 'sound', name, self == d) end
                callOut('r', draw.getAnimLength('lvl/skel', 'walk'), draw.getAnimLength('lvl/skel', 'run'))
                callbacks.cut = function() d:queueAnim('walk', 1, 5) d:playAnim('walk', 1.5, -0.25) end
                callbacks.loop = function() d:idleAnim('walk') d:playAnim('walk', 1, -1.2) end
                callbacks.hide = function() d:hideParts('ug') end
                callbacks.show = function() d:showParts('bu') end
                callbacks.go = function() d:resume() d:playSpeed(2) d:playAnim('walk') d:queueDestroy(0.5) end"))
            {
                var steps = new[]
                {
                    // No "idle" animation: the rest pose.
                    "", "2 6 x 480..520 y 270..272",
                    // Played at 1.5x from 0.25 s back: 0.375 s in, 67.5 degrees; the queued entry
                    // at 5 s is cut, and the event at 0.25 s has fired.
                    "cut", "2 6 x 478.2..495.3 y 234.3..272",
                    // An entry that ended 0.7 s ago hands over to the idle "walk", wrapped to 0.2 s.
                    "loop", "2 6 x 478.8..512.4 y 246.9..272",
                    "hide", "",
                    "show", "2 6 x 478.8..512.4 y 246.9..272",
                };
                for (int i = 0; i < steps.Length; i += 2)
                {
                    if (steps[i] != "") h.RunOuter("level.callIn('" + steps[i] + "')");
                    h.Frames(2);
                    Assert.Equal(steps[i + 1], h.DrawList());
                }
                // Resumed at 2x: walk (0.25 s), then the idle walk for the 0.5 s destroy delay
                // (0.25 s); each passes the event.
                var clock = Stopwatch.StartNew();
                h.RunOuter("level.callIn('go')");
                for (int i = 0; i < 120 && !h.Calls.Contains("gone"); i++)
                    h.Frame();
                Assert.InRange(clock.Elapsed.TotalSeconds, 0.35, 0.8);
                Assert.Equal(new[] { "0.5 nil", "sound pop true", "sound pop true", "sound pop true", "gone" }, h.Calls);
                Assert.Equal("", h.DrawList());
            }
        }

        [Fact]
        public void FullScreenQuadsCoverTheFieldAndSetViewportRescalesIt()
        {
            using (var h = AnimData.Game("", @"
                local q = draw.newFsQuad('lvl/t16', 'bug') q:layer(1)
                local s = draw.newSkelFsQuad('lvl/skel', 'lvl/atlas')
                callbacks.step = function()
                    q:border(0) q:blendMode(draw.blend.additive) s:blendMode(draw.blend.solid)
                    draw.setViewport(480, 272)
                    local b = draw.newSprite('lvl/t8', 'bug') b:pos(100, 50) b:layer(2)
                end"))
            {
                // The skeleton's quad covers the field; the sprite quad's border of 1 pushes its outer
                // pixel off screen, so its inner 8x4 fills 960x544.
                h.Frames(2);
                Assert.Equal("2 6 x 0..960 y 0..544 | 16 6 x -120..1080 y -136..680", h.DrawList());
                // A 480x272 field doubles every size; the 10x6 sprite at (100, 50) becomes 20x12.
                h.RunOuter("level.callIn('step')");
                h.Frames(2);
                Assert.Equal("2 6 x 0..960 y 0..544 | 16 6 x 0..960 y 0..544 | 8 6 x 670..690 y 166..178", h.DrawList());
            }
        }
    }
}
