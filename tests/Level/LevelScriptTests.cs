/*
 * Checks the level script API by starting a level whose own calls report back through callOut to
 * the outer record function. Level assembles the harness files: game.lua binds level.callbacks.r
 * to record, runs any extra outer code and begins l.lua, while the level source starts with empty
 * beforeMove, afterMove and afterUpdate. Most tests then drive a fixed number of frames and
 * compare h.Calls with values traced from the geometry and timing the script sets up. Throws adds
 * the case where the level fails, checking both the exception type and what was recorded before
 * it.
 */
using System;
using System.Linq;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// The level script's API as World runs it; the level reports through callOut('r', ...) to the
    /// outer level.callbacks.r, which is record.
    /// </summary>
    public class LevelScriptTests
    {
        static GameHarness Level(string src, string game = "", params string[] files)
        {
            // Four slots for the two fixed name and content pairs, followed by any extra files.
            var all = new string[files.Length + 4];
            all[0] = "game.lua";
            all[1] = "level.callbacks.r = record " + game + " level.begin('l.lua')";
            all[2] = "game/l.lua";
            // The empty callbacks come first so that a definition in src replaces them; a level
            // that defines none still has all three.
            all[3] = "function beforeMove() end function afterMove() end function afterUpdate() end " + src;
            files.CopyTo(all, 4);
            return new GameHarness(all);
        }

        [Fact]
        public void ExecLoadsFromGameAndCallOutCopiesBothWays()
        {
            using (var h = Level(@"
                local p, s = exec('lib.lua', 6, 7)
                local orig = { v = 4 }
                local t, ok = callOut('twice', orig)
                local start = now()
                callbacks.check = function()
                    local n = now()
                    callOut('r', p, s, orig.v, t.v, ok, select('#', callOut('none')), start, n > 0 and math.abs(n * 15 - math.floor(n * 15 + 0.5)) < 1e-4)
                end",
                @"level.callbacks.twice = function(t) t.v = t.v * 2 return t, 'ok' end
                  local f = 0
                  function level.onTick() f = f + 1 if f == 10 then level.callIn('check') end end",
                "game/lib.lua", "local a, b = ... return a * b, 'lib'").Start())
            {
                // Ten frames make the outer tick reach f == 10 and call check.
                h.Frames(10);
                // exec('lib.lua') is resolved under game/: 6 × 7 = 42 and 'lib'; callOut('none')
                // with no callback returns zero values.
                Assert.Equal(new[] { "42 lib 4 8 ok 0 0 true" }, h.Calls);
            }
        }

        [Fact]
        public void MakeRngIsAWell512AndMathRandomIsGone()
        {
            using (var h = Level(@"
                local r = makeRNG(7)
                local a, b = r:next(1000), r:next(1000)
                r:reset(7)
                callOut('rng', a, b, r:next(1000) == a, math.random == nil and math.randomseed == nil and rng == nil)",
                "level.callbacks.rng = function(a, b, ...) local o = rng.well512(7) record(a == o:next(1000), b == o:next(1000), ...) end").Start())
            {
                Assert.Equal(new[] { "true true true true" }, h.Calls);
            }
        }

        [Fact]
        public void MobsMoveRotateTheirBodiesAndDestroyBySwapRemove()
        {
            using (var h = Level(@"
                local function circle(r) local b = body.new() b:add(0, 0, 0, 0, r) return b end
                local gone = mob.new() gone:body(circle(5)) gone:pos(300, 0)
                local m = mob.new() m:body(circle(5)) m:vel(30, -15)
                local arm = body.new() arm:add(0, 0, 50, 0, 1)
                local r = mob.new() r:body(arm) r:pos(0, -200) r:rot(90)
                local ok, cycles = true, 0
                function afterMove()
                    local x, y = m:pos()
                    ok = ok and math.abs(x - 30 * now()) < 0.01 and math.abs(y + 15 * now()) < 0.01
                end
                function afterUpdate()
                    cycles = cycles + 1
                    if cycles == 3 then
                        gone:destroy() gone:destroy()
                        local under = getMobsUnderCapsule(-10, -170, 10, -170, 1)
                        callOut('r', ok, now() > 0, #under == 1 and under[1] == r, gone:isAlive(), m:isAlive(),
                            #getMobsUnderCapsule(300, 0, 300, 0, 1), m:hitLayers(1, 3), m:ignoreLayers(2))
                    end
                end").Start())
            {
                h.Frames(20);
                // Twenty frames leave room for the third update cycle that reports.
                Assert.Equal(new[] { "true true true false true 0 5 2" }, h.Calls);
            }
        }

        [Fact]
        public void OverlapsFollowTheLayerMasksAndSurviveADestroyInTheHandler()
        {
            using (var h = Level(@"
                local function bug(name, x, y)
                    local b = body.new() b:add(0, 0, 0, 0, 10)
                    local m = mob.new() m.name = name m:body(b) m:pos(x, y) return m
                end
                bug('a', 0, 0) local b = bug('b', 0, 0)
                bug('c', 0, 0) bug('d', 0, 0)
                bug('e', 200, 0):hitLayers(1) bug('f', 200, 0):hitLayers(2)
                bug('g', -200, 0):ignoreLayers(3) bug('h', -200, 0):ignoreLayers(3, 4)
                bug('i', 0, 200):hitLayers(2, 5)
                local j = bug('j', 0, 200) j:hitLayers(5) j:ignoreLayers(1)
                mob.new()
                local seen, done = {}, false
                function handleOverlap(p, q)
                    seen[#seen + 1] = p.name .. '-' .. q.name
                    if q == b then b:destroy() end
                end
                function afterUpdate()
                    if not done then done = true callOut('r', table.concat(seen, ' ')) end
                end").Start())
            {
                h.Frames(10);
                // Destroying b drops its pairs and moves the last mob (no body) into its place.
                Assert.Equal(new[] { "a-b a-c a-d c-d i-j" }, h.Calls);
            }
        }

        [Fact]
        public void OverlapVectorAndCapsuleQueryFollowTheSegmentGeometry()
        {
            using (var h = Level(@"
                local function mk(name, x, y, ...)
                    local b = body.new()
                    for _, p in ipairs({...}) do b:add(p[1], p[2], p[3], p[4], p[5]) end
                    local m = mob.new() m.name = name m:body(b) m:pos(x, y) return m
                end
                -- A's two circles meet B's: depth 1 along +x and depth 2 along +y.
                local A = mk('A', 0, 1000, {0, 0, 0, 0, 3}, {0, 10, 0, 10, 3})
                local B = mk('B', 4, 1000, {0, 0, 0, 0, 2}, {-4, 13, -4, 13, 2})
                local C = mk('C', 100, 1000, {0, 0, 0, 0, 2})
                mk('c', 40, 0, {0, -50, 0, 50, 1})      -- crosses the query
                mk('p', 0, 10, {-50, 0, 50, 0, 8})      -- parallel, 10 apart against radii 9
                mk('q', 0, -8, {-50, 0, 50, 0, 8})      -- parallel, 8 apart
                mk('e', -102, 1, {0, 0, 0, 0, 2})       -- near the start cap
                mk('f', 20, -40, {0, 0, 0, 25, 2})     -- its line crosses the query 15 past its end
                local out = { 1, 2, 3, 4, 5 }
                local hits = getMobsUnderCapsule(-100, 0, 100, 0, 1, out)
                local names = {}
                for i, m in ipairs(hits) do names[i] = m.name end
                callOut('r', string.format('%.3f %.3f', getOverlapVector(A, B)), getOverlapVector(A, C) == nil,
                    hits == out, #out, table.concat(names, ','))").Start())
            {
                // A-B gives the depths 1 and 2 each divided by their total of 3; C does not touch
                // A; out is returned itself, shrunk to 3; p misses because 10 > 8 + 1, q hits
                // because 8 < 9, and e is √5 ≈ 2.24 < 2 + 1 from the start point.
                Assert.Equal(new[] { "0.333 0.667 true true 3 e,q,c" }, h.Calls);
            }
        }

        [Fact]
        public void OutOfBoundsFollowsTheFieldThePaddingAndThePlayArea()
        {
            using (var h = Level(@"
                local function mk(name, x, y, x2, r)
                    local b = body.new() b:add(0, 0, x2, 0, r)
                    local m = mob.new() m.name = name m:body(b) m:pos(x, y)
                end
                -- The field is 960 x 544 around the origin.
                mk('in', 0, 0, 0, 5) mk('out', 600, 0, 0, 5) mk('long', 600, 100, -200, 1) mk('top', 0, 400, 0, 5) mk('west', -200, 0, 0, 5)
                mob.new():pos(900, 900)
                local area = body.new() area:add(-200, 0, -200, 0, 100)
                local seen, stage, cycled = {}, 0, false
                function handleOutOfBounds(m) seen[#seen + 1] = m.name end
                function afterUpdate() cycled = true end
                function beforeMove()
                    if not cycled or stage == 3 then return end
                    stage = stage + 1
                    callOut('r', table.concat(seen, ','))
                    seen, cycled = {}, false
                    if stage == 1 then setPlayAreaScreenPadding(200) elseif stage == 2 then setPlayArea(area) end
                end").Start())
            {
                h.Frames(30);
                // First: out (600 > 480) and top (400 > 272), while long still reaches inside. A
                // padding of 200 moves the edges to ±680 by ±472, so nothing is out. The play-area
                // circle at x -200 with radius 100 then holds only west.
                Assert.Equal(new[] { "out,top", "", "in,out,long,top" }, h.Calls);
            }
        }

        [Fact]
        public void TheEdgeLinesSpanThePaddedField()
        {
            // The two long capsules run from x 700 to 500 across the padded right edge at x 530.
            using (var h = Level(@"
                setPlayAreaScreenPadding(50)
                for _, p in ipairs({ { 250, -200 }, { -250, -200 }, { 0, 0 } }) do
                    local b = body.new() b:add(0, 0, p[2], 0, 1)
                    local m = mob.new() m.name = p[2] == 0 and 'out' or p[1] m:body(b) m:pos(700, p[1])
                end
                function handleOutOfBounds(m) callOut('r', m.name) end").Start())
            {
                h.Frames(30);
                // Only the mob at x 700 is reported; the capsules at y ±250 cross the edge at 530
                // and stay inside the padded y range of ±322.
                Assert.Equal(new[] { "out" }, h.Calls.Distinct());
            }
        }

        [Fact]
        public void PausesNestAndTimeWarpsMultiply()
        {
            using (var h = Level(@"
                local t0
                callbacks.step = function(f)
                    local t = now()
                    if f == 5 then t0 = t pause() pause()
                    elseif f == 15 then callOut('r', 'paused', t == t0) resume()
                    elseif f == 25 then callOut('r', 'nested', t == t0) resume()
                    elseif f == 35 then callOut('r', 'runs', t > t0) t0 = t warpTime(0) warpTime(3)
                    elseif f == 45 then callOut('r', 'product', t == t0) unwarpTime(0)
                    elseif f == 55 then callOut('r', 'unwarped', t > t0) end
                end",
                "local f = 0 function level.onTick() f = f + 1 level.callIn('step', f) end").Start())
            {
                // Fifty-five frames reach the last step, f == 55.
                h.Frames(55);
                Assert.Equal(new[] { "paused true", "nested true", "runs true", "product true", "unwarped true" }, h.Calls);
            }
        }

        /// <summary>
        /// Checks the exception type and also that exactly the given records were made before the
        /// failure.
        /// </summary>
        static void Throws<T>(string src, params string[] calls) where T : Exception
        {
            using (var h = Level(src))
            {
                Assert.Throws<T>(() => h.Start());
                Assert.Equal(calls, h.Calls);
            }
        }

        [Fact]
        public void LevelCallsRejectWhatTheRulesForbid()
        {
            // A resume beyond the matching pauses is rejected.
            Throws<InvalidOperationException>("pause() resume() callOut('r', 'once') resume()", "once");
            // A warp of 0 is allowed, a negative one is out of range.
            Throws<ArgumentOutOfRangeException>("warpTime(0) callOut('r', 'zero') warpTime(-1)", "zero");
            // unwarpTime must name a warp that is still active.
            Throws<InvalidOperationException>("warpTime(2) unwarpTime(2) warpTime(2) unwarpTime(3)");
            // A mob cannot be passed out through callOut.
            Throws<ArgumentException>("callOut('r', mob.new())");
            // Destroying one of 512 mobs frees a slot for one more; the next mob.new after that
            // fails.
            Throws<InvalidOperationException>(
                "local m for i = 1, 512 do m = mob.new() end m:destroy() mob.new() callOut('r', 'full') mob.new()", "full");
        }
    }
}
