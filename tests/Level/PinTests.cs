using System;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>Touch lines through the dispatcher, the InputCatch menu and World.LaunchPin to the level's handlePin.</summary>
    public class PinTests
    {
        const string Game = @"
            level.callbacks.pin = function(s) record('pin', s) end
            level.begin('pins.lua')";

        // Mobs 'low' and 'high' share a pin circle of radius 20 at field (100, 50); 'far' stands elsewhere.
        const string Level = @"
            local function bug(name, x, y, h)
                local b = body.new() b:add(0, 0, 0, 0, 20)
                local m = mob.new() m.name = name m:pinBody(b) m:pos(x, y) m:height(h)
            end
            bug('low', 100, 50, 1) bug('high', 100, 50, 5) bug('far', -200, -100, 9)
            function handlePin(hits)
                local names = {}
                for i, m in ipairs(hits) do names[i] = m.name end
                callOut('pin', table.concat(names, ','))
            end
            function beforeMove() end function afterMove() end function afterUpdate() end";

        static void Touch(GameHarness h, string line)
        {
            h.Frame(line);
            h.Frames(6);
        }

        [Fact]
        public void ATouchOverPinBodiesReachesHandlePinHighestFirstAndAMissReachesNothing()
        {
            using (var h = new GameHarness("game.lua", Game, "game/pins.lua", Level).Start())
            {
                // Field (100, 50) is screen pixel (580, 222): x right from the centre, y up.
                Touch(h, "touch 580 222");
                Touch(h, "touch 20 20");
                Touch(h, "touch 280 372");
                Assert.Equal(new[] { "pin high,low", "pin far" }, h.Calls);
            }
        }

        [Fact]
        public void OnARotatedScreenATouchMapsThroughTheQuarterTurn()
        {
            using (var h = new GameHarness("game.lua", Game, "game/pins.lua", Level).Start(rotate: true))
            {
                // Rotated, field (x, y) is drawn at screen pixel (480 - y, 272 - x).
                Touch(h, "touch 430 172");
                Touch(h, "touch 580 222");
                Assert.Equal(new[] { "pin high,low" }, h.Calls);
            }
        }
    }
}
