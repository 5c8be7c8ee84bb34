using System;
using System.Diagnostics;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>UI flip books and skeletons as Context.Render draws them, in screen pixels.</summary>
    public class UiAnimTests
    {
        const string Menu = "m = ui.menu() m:show() ";

        static void Steps(GameHarness h, params string[] steps)
        {
            for (int i = 0; i < steps.Length; i += 2)
            {
                h.RunOuter(steps[i]);
                h.Frame();
                Assert.Equal(steps[i + 1], h.DrawList());
            }
        }

        /// <summary>Runs `lua`, then frames until `calls` calls are recorded; returns the seconds taken.</summary>
        static double Until(GameHarness h, string lua, int calls)
        {
            var clock = Stopwatch.StartNew();
            h.RunOuter(lua);
            for (int i = 0; i < 120 && h.Calls.Count < calls; i++)
                h.Frame();
            return clock.Elapsed.TotalSeconds;
        }

        [Fact]
        public void AFlipBookIdlesAtItsOffsetInEachLoopMode()
        {
            // "spin" shows f0 (8 wide), f1 (16) and f2 (24) for 10 s each. Never played, the clock
            // stands at 0, so the idle offset alone picks the frame. Repeat wraps the time into
            // [0, 30 s), so -5 s is 25 s; ping-pong runs odd rounds backwards (45 s is 15 s); hold
            // stops at the end, and none leaves the time for the frame index to clamp.
            using (var h = AnimData.Game(Menu + @"
                fb = ui.flipBook() fb:source('ui/atlas') fb:idleAnim('spin') fb:offset(100, 100) m:addChild(fb)"))
            {
                Steps(h,
                    "fb:idleOffset(12)", "2 6 x 100..116 y 100..108",
                    "fb:idleOffset(35)", "2 6 x 100..108 y 100..108",
                    "fb:idleOffset(-5)", "2 6 x 100..124 y 100..108",
                    "fb:loopMode(ui.pingPong) fb:idleOffset(45)", "2 6 x 100..116 y 100..108",
                    "fb:loopMode(ui.hold) fb:idleOffset(35)", "2 6 x 100..124 y 100..108",
                    "fb:loopMode(ui.none) fb:idleOffset(-5)", "2 6 x 100..108 y 100..108",
                    "record(fb:loopMode(), fb:idleOffset(), fb:idleAnim(), fb:playSpeed())", "2 6 x 100..108 y 100..108");
                Assert.Equal(new[] { "0 -5 spin 1" }, h.Calls);
            }
        }

        [Fact]
        public void AFlipBookPlaysQueuesPausesAndReportsEachEnd()
        {
            // "blink" shows f1 then f2 for 0.25 s each: two back to back take 1 s, the unknown name
            // is dropped, paused it holds its frame, and at 4x the rest takes an eighth of a second.
            using (var h = AnimData.Game(Menu + @"
                fb = ui.flipBook() fb:source('ui/atlas') fb:idleAnim('spin') fb:offset(100, 100) m:addChild(fb)
                fb.onAnimEnded = function(self, name) record('ended', name, self == fb) end"))
            {
                h.Frames(2);
                Steps(h, "fb:play('blink') fb:queue('blink') fb:queue('nosuch')", "2 6 x 100..116 y 100..108");
                Assert.InRange(Until(h, "", 2), 0.85, 1.4);
                Assert.Equal("2 6 x 100..108 y 100..108", h.DrawList());
                Steps(h, "fb:play('blink') fb:pause()", "2 6 x 100..116 y 100..108");
                h.Frames(40);
                Assert.Equal("2 6 x 100..116 y 100..108", h.DrawList());
                Assert.InRange(Until(h, "fb:playSpeed(4) fb:play()", 3), 0.05, 0.35);
                Assert.Equal(new[] { "ended blink true", "ended blink true", "ended blink true" }, h.Calls);
            }
        }

        [Fact]
        public void AFlipBookWithNoIdleAnimationDrawsNothingBeforeAndAfterItPlays()
        {
            using (var h = AnimData.Game(Menu + @"
                fb = ui.flipBook() fb:source('ui/atlas') fb:offset(100, 100) m:addChild(fb)
                fb.onAnimEnded = function() record('ended') end"))
            {
                Steps(h, "", "", "fb:play('blink')", "2 6 x 100..116 y 100..108");
                Until(h, "", 1);
                h.Frame();
                Assert.Equal("", h.DrawList());
            }
        }

        [Fact]
        public void ASkelAnimDrawsItsPoseRemapsSpritesAttachesGroupsAndCullsOffScreenPieces()
        {
            // The 40x2 "bug" hangs off the bone at the item origin, drawn y up; never played, "walk"
            // idles at its first frame.
            using (var h = AnimData.Game(Menu + @"
                s = ui.skelAnim() s:source('skel', 'ui/atlas') s:idleAnim('walk') s:offset(100, 100) m:addChild(s)
                c = ui.skelAnim() c:source('skel', 'ui/pieces') c:idleAnim('walk') c:offset(-100, 300) m:addChild(c)
                record(c:cullMode(), c:cullMode(true), c:cullMode())"))
            {
                // The three-pieced sprite off screen is culled; on screen, or with culling off, it is drawn.
                const string Bug = "2 6 x 100..140 y 98..100", Rect = " | 1 6 x 100..105 y 100..105";
                Steps(h,
                    "", Bug,
                    "s:remapSprite('bug', 'alt')", "2 6 x 100..120 y 98..100",
                    "s:remapSprite('bug', nil)", Bug,
                    "local r = ui.rectangle() r:size(5, 5) s:attachGroup('bug'):addChild(r)", Bug + Rect,
                    "c:offset(10, 300)", Bug + Rect + " | 2 18 x 10..40 y 298..300",
                    "c:offset(-100, 300) c:cullMode(false)", Bug + Rect + " | 2 18 x -100..-70 y 298..300");
                Assert.Equal(new[] { "false true true" }, h.Calls);
            }
        }

        [Fact]
        public void AGroupOnANilSlotNameGoesBehindTheSkeletonAndOneOnAnUnknownNameInFront()
        {
            // Their slot indexes are -1 and int.MaxValue: the sort must not overflow on them.
            using (var h = AnimData.Game(Menu + @"
                s = ui.skelAnim() s:source('skel', 'ui/atlas') s:idleAnim('walk') s:offset(100, 100) m:addChild(s)
                local function rect(g, n) local r = ui.rectangle() r:size(n, n) g:addChild(r) end
                rect(s:attachGroup('nosuch'), 7)
                rect(s:attachGroup(nil), 9)"))
            {
                Steps(h, "", "1 6 x 100..109 y 100..109 | 2 6 x 100..140 y 98..100 | 1 6 x 100..107 y 100..107");
            }
        }

        [Fact]
        public void ASkelMultiAnimSetsAndRunsEachAnimationOnItsOwnClock()
        {
            using (var h = AnimData.Game(Menu + @"
                s = ui.skelMultiAnim() s:source('skel', 'ui/atlas') s:offset(100, 100) m:addChild(s)
                s.onPlaySoundEvent = function(self, name) record('sound', name, self == s) end
                record(table.concat(s:animNames(), ','), s:animLength('walk'), s:animLength('run'), s:playSpeed('walk'), s:playTime('walk', 0.25), s:playTime('walk'))"))
            {
                // Set to 0.25 s, "walk" has turned the sprite 45 degrees (y up), and the event at
                // 0.25 s has fired; -0.125 s wraps to 0.375 s (67.5 degrees). A zero-length
                // animation takes any time as 0.
                Steps(h, "", "2 6 x 98.6..128.3 y 70.3..100",
                    "record(s:playTime('walk', -0.125), s:playTime('walk'))", "2 6 x 98.2..115.3 y 62.3..100",
                    "z = ui.skelMultiAnim() z:source('still', 'ui/atlas') record(z:playTime('walk', 0.3), z:playTime('walk'), z:animLength('walk'))", "2 6 x 98.2..115.3 y 62.3..100");
                // Played at 4x from 0, the event comes after a sixteenth of a second; paused, the time stands.
                Assert.InRange(Until(h, "s:playSpeed('walk', 4) s:play('walk')", 5), 0.0, 0.17);
                h.RunOuter("record(s:playSpeed('walk'), s:playTime('walk') > 0) s:pause('walk') t = s:playTime('walk')");
                h.Frames(5);
                h.RunOuter("record(t == s:playTime('walk'))");
                Assert.Equal(new[] { "sound pop true", "walk 0.5 0 1 0.25 0.25", "-0.125 0.375", "0.3 0 0", "sound pop true", "4 true", "true" }, h.Calls);
            }
        }
    }
}
