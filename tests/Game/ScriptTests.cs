/*
 * Runs game.lua in GameHarness with the library files it calls, then compares the record calls
 * with the expected values.
 */
using System;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>The outer script as GameState runs it: game.lua, exec, the level table and the libraries.</summary>
    public class ScriptTests
    {
        [Fact]
        public void GameLuaRunsLibrariesExecAndTheLevelThroughGameState()
        {
            using (var h = new GameHarness(
                "game.lua", @"
                    local a, b = exec('lib/sum.lua', 20, 22)
                    record(a, b, string.format('%s-%d', string.upper('bug'), math.floor(7.9)), build.platform, tostring(build.isPsm))
                    level.callbacks.score = function(n) record('score', n) return n * 2 end
                    level.begin('one.lua', { seed = 5 })
                    record('callIn', level.callIn('ping', 3))",
                "lib/sum.lua", "local x, y = ... return x + y, x * y",
                "game/one.lua", @"
                    local args = ...
                    local doubled = callOut('score', args.seed)
                    callbacks.ping = function(n) return n + doubled end
                    function beforeMove() end function afterMove() end function afterUpdate() end").Start())
            {
                // exec returns 20 + 22 = 42 and 20 × 22 = 440; the score callback receives seed 5
                // and returns 10, so ping(3) gives 3 + 10 = 13.
                Assert.Equal(new[] { "42 440 BUG-7 psm true", "score 5", "callIn 13" }, h.Calls);
            }
        }

        [Fact]
        public void PcallCatchesEngineErrorsAMissingFieldIsNilAndAMissingScriptFails()
        {
            // pcall turns engine errors into false plus a message, a missing field reads as nil,
            // and a missing level script also fails under pcall.
            using (var h = new GameHarness("game.lua", @"
                    local r = rng.cng1()
                    record(pcall(r.next, r, 0))
                    record(type(ui.group().noSuchField))
                    record(pcall(exec, 'lib/missing.lua'))
                    record((pcall(level.begin, 'missing.lua')))").Start())
                Assert.Equal(new[] { "false interval is empty", "nil", "false The script could not be loaded.", "false" }, h.Calls);
        }

        [Fact]
        public void AScriptErrorComesOutOfTheCallAsAnException()
        {
            // An error that no pcall catches leaves the script and throws out of Start.
            using (var h = new GameHarness("game.lua", "local t = nil; t.x = 1"))
                Assert.ThrowsAny<Exception>(() => h.Start());
        }
    }
}
