/*
 * Builds a menu holding a drag group around a hit-tested rectangle in Lua, moves it with a finger
 * and checks where it ends up. The first test reads the game's private UI context by reflection,
 * hit-tests a point and routes touch events straight to the found item, then records the group's
 * offset through a Lua function. The second feeds input lines frame by frame and checks the drawn
 * bounds.
 */
using System.Reflection;
using Cobalt;
using Cobalt.UI;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// A drag group moved by a finger's begin, move and end events: routed to the item that
    /// Context.HitTest finds, as PsmTouchInputDispatcher routes them, and from the down, move and up lines.
    /// </summary>
    public class DragTests
    {
        [Fact]
        public void ADragGroupFollowsItsFingerInItsParentsSpaceUntilTheTouchEnds()
        {
            using (var h = new GameHarness("game.lua", @"
                    m = ui.menu()
                    m:hitTested(true)
                    m:scale(2, 2)
                    d = ui.dragGroup()
                    d:offset(10, 10)
                    local r = ui.rectangle()
                    r:size(50, 50)
                    r:hitTested(true)
                    d:addChild(r)
                    m:addChild(d)
                    m:show()
                    function report() record(d:offset()) end").Start())
            {
                var context = (Context)typeof(GameState).GetField("uiContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(h.Game);
                // Screen (40,40) lands on the rectangle, because its 50x50 area at offset (10,10),
                // scaled by 2, covers screen 20 to 120.
                var item = context.HitTest(new PointF(40, 40));
                Assert.NotNull(item);
                context.Route(new TouchBeginEvent { TouchId = 1, ScreenLocation = new PointF(40, 40) }, item);
                // This move comes from another touch id; the expected offset shows that it does
                // not drag the group.
                context.Route(new TouchMoveEvent { TouchId = 2, ScreenLocation = new PointF(90, 90) }, item);
                context.Route(new TouchMoveEvent { TouchId = 1, ScreenLocation = new PointF(60, 30) }, item);
                context.Route(new TouchEndEvent { TouchId = 1, ScreenLocation = new PointF(60, 30) }, item);
                // This move arrives after the touch ended, so the offset stays where the end left
                // it.
                context.Route(new TouchMoveEvent { TouchId = 1, ScreenLocation = new PointF(200, 200) }, item);
                h.Script.Call(h.Script.Globals["report"].ToCallable());
                // Screen (40,40) to (60,30) is (10,-5) in the menu's space, which is scaled by 2.
                Assert.Equal(new[] { "20 5" }, h.Calls);
            }
        }

        [Fact]
        public void DownMoveAndUpLinesDragAGroupByTheFingersTravel()
        {
            using (var h = new GameHarness("game.lua", @"
                    local m = ui.menu()
                    m:hitTested(true)
                    local d = ui.dragGroup()
                    local r = ui.rectangle()
                    r:bounds(250, 250, 100, 100)
                    r:hitTested(true)
                    d:addChild(r)
                    m:addChild(d)
                    m:show()").Start())
            {
                // The finger travels (100,40) from down to the last move, so the rectangle at
                // 250..350 is drawn at 350..450 and 290..390; the move after up changes nothing.
                foreach (var line in new[] { "down 300 300", "", "move 350 320", "move 400 340", "up", "move 0 0", "" })
                    h.Frame(line);
                Assert.Equal("Triangles 6 texture 1x1 x 350..450 y 290..390", ButtonTests.Draws(h));
            }
        }
    }
}
