/*
 * Drives game.lua and level scripts through GameHarness, which takes named Lua sources, starts the
 * game and steps frames, while every record call lands in Calls as one space-joined string. Each
 * test writes its outer script inline, sometimes with level scripts under game/. It then compares
 * the records, or the presented draws, against the frame on which each level call happened. The
 * focus test joins static SystemEvents handlers to the harness's GameState only for its own
 * duration.
 */
using System;
using System.Linq;
using Sce.PlayStation.Core.Environment;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>The outer script's build flag, level table, onTick and focus handlers, as GameState runs them.</summary>
    public class OuterScriptTests
    {
        /// <summary>
        /// Empty beforeMove, afterMove and afterUpdate definitions appended to each level script
        /// here, so a level always defines these hooks even when the test has no use for them.
        /// </summary>
        const string Stubs = " function beforeMove() end function afterMove() end function afterUpdate() end";

        [Fact]
        public void BuildIsVitaOnlyForTheUnrotatedScreen()
        {
            // tostring turns the flag into the text true or false before it is recorded.
            const string game = "record(tostring(build.isVita))";
            using (var h = new GameHarness("game.lua", game).Start())
                Assert.Equal(new[] { "true" }, h.Calls);
            // Started with rotate: true, the same script records false, so isVita follows the
            // screen rotation alone.
            using (var h = new GameHarness("game.lua", game).Start(rotate: true))
                Assert.Equal(new[] { "false" }, h.Calls);
        }

        [Fact]
        public void LevelBeginCopiesItsArgumentsEndDropsTheLevelAndOnTickRunsEachFrame()
        {
            // The outer script runs once at Start, in this order: it begins level a with a table
            // that refers to itself, changes that table, swaps to level b and ends the level. Only
            // after all of that does it define onTick.
            using (var h = new GameHarness(
                "game.lua", @"
                    local args = { k = 'v' } args.self = args
                    level.begin('a.lua', args)
                    args.k = 'changed'
                    record('a', level.callIn('get'))
                    level.begin('b.lua')
                    record('b', level.callIn('get'))
                    level['end']()
                    record('none', level.callIn('get'))
                    level.resume()
                    function level.onTick() record('tick') end",
                "game/a.lua", "local a = ... callbacks.get = function() return a.k, a.self == a end" + Stubs,
                "game/b.lua", "callbacks.get = function() return 'b' end" + Stubs).Start())
            {
                h.Frames(2);
                // a v true shows that level a received a copy: the later change to k is not seen,
                // and the copy's self field points at the copy. After level.end, callIn returns no
                // values, so only none is recorded. The two tick entries come from the two frames
                // stepped after Start.
                Assert.Equal(new[] { "a v true", "b b", "none", "tick", "tick" }, h.Calls);
            }
        }

        [Fact]
        public void LevelPauseStopsTheClockAndDropsTouchesUntilResume()
        {
            // Level p pins a body to a mob and forwards handlePin to the outer pin callback.
            // onTick reads the level clock through callIn on every tick, pauses on tick 5 and
            // resumes on tick 20.
            using (var h = new GameHarness(
                "game.lua", @"
                    level.callbacks.pin = function() record('pin') end
                    level.begin('p.lua')
                    local f, t0 = 0
                    function level.onTick()
                        f = f + 1
                        local t = level.callIn('now')
                        if f == 5 then t0 = t level.pause()
                        elseif f == 20 then record('paused', t == t0) level.resume()
                        elseif f == 30 then record('runs', t > t0) end
                    end",
                "game/p.lua", @"
                    local b = body.new() b:add(0, 0, 0, 0, 20)
                    mob.new():pinBody(b)
                    function handlePin() callOut('pin') end
                    callbacks.now = function() return now() end" + Stubs).Start())
            {
                h.Frames(5);
                // The sixth frame carries a touch while the level is paused. The expected records
                // hold no pin even after resume, so the touch is dropped rather than queued.
                h.Frame("touch 480 272");
                // 5 + 1 + 24 = 30 frames, so onTick reaches its f == 30 branch exactly once.
                h.Frames(24);
                // paused true means the clock read on tick 20 equals the one taken at the pause;
                // runs true means the clock has moved on ten ticks after resume.
                Assert.Equal(new[] { "paused true", "runs true" }, h.Calls);
            }
        }

        [Fact]
        public void SetGameAtlasScaleScalesSkeletonSpritesOfLevelsBegunAfterIt()
        {
            var pack = new PackWriter();
            pack.AddAtlas("atlas", 2, 2, ("bug", 40, 2));
            pack.Add("skel", TestData.Skeleton("bug", 40, 2));
            using (var h = new GameHarness(
                "game.lua", @"
                    level.begin('s.lua')
                    local f = 0
                    function level.onTick()
                        f = f + 1
                        if f == 3 then level.setGameAtlasScale(2) elseif f == 6 then level.begin('s.lua') end
                    end",
                "game/s.lua", "registerDataPack('lvl.pack', 'lvl/') draw.newSkeleton('lvl/skel', 'lvl/atlas'):pause()" + Stubs))
            {
                // The pack must be written before Start, because game.lua begins s.lua at once and
                // s.lua registers lvl.pack.
                h.WriteData("lvl.pack", pack.Build());
                h.Start();
                var widths = new float[8];
                for (int i = 0; i < widths.Length; i++)
                {
                    h.Frame();
                    // A frame's width is the summed horizontal extent of every draw presented in
                    // it.
                    widths[i] = h.Graphics.PresentedDraws.Sum(d => d.MaxX - d.MinX);
                }
                // The scale set on tick 3 leaves the already running level at 40. The level begun
                // again on tick 6 draws at 80 from that sixth frame on.
                Assert.Equal(new float[] { 40, 40, 40, 40, 40, 80, 80, 80 }, widths);
            }
        }

        [Fact]
        public void MinimizeAndRestoreLinesReachTheFocusHandlers()
        {
            using (var h = new GameHarness("game.lua", @"
                function onLostScreenFocus() record('lost') end
                function onReacquiredScreenFocus() record('back') end").Start())
            {
                // Joined to the events as AppMain.Initialize joins its GameState.
                SystemEvents.MinimizedEventHandler lost = (s, e) => h.Game.LostScreenFocus();
                SystemEvents.RestoredEventHandler back = (s, e) => h.Game.ReacquiredScreenFocus();
                // SystemEvents events are static, so these handlers would outlive the harness; the
                // finally block removes them even if a frame throws.
                SystemEvents.OnMinimized += lost;
                SystemEvents.OnRestored += back;
                try
                {
                    // A minimize frame, a plain frame, then a restore frame; each focus line must
                    // reach its Lua handler exactly once.
                    h.Frame("minimize");
                    h.Frame();
                    h.Frame("restore");
                }
                finally
                {
                    SystemEvents.OnMinimized -= lost;
                    SystemEvents.OnRestored -= back;
                }
                Assert.Equal(new[] { "lost", "back" }, h.Calls);
            }
        }
    }
}
