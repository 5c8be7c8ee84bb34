/*
 * Drives the game's in-app purchase store through the static AppMain, running each frame as input
 * line, Update, then Render. On first use the Lua state is taken from AppMain's private game state
 * by reflection, and a purchaseComplete callback is installed that records each completion as
 * "index name paid". Each test opens the store through the script's makeIAP with a product index,
 * presses screen points, and then checks the topmost message dialog, the current scene or the
 * recorded completions. The script and completions are static and shared by every test, so each
 * test ends with the store closed.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Henchmen.Lua;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Services;
using Sce.PlayStation.HighLevel.UI;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// The in-app purchase store as the running game opens it: AppMain over the shipped game.lua, frames as
    /// AppMain.Main runs them. AppMain is static, so it is initialized once and every store test lives here.
    /// Screen pixels: Purchase 165,411 and Back 689,411 (Panel_1 37,67 plus the buttons' 0,316 and 524,316,
    /// 256x56); a message's OK 480,370.
    /// </summary>
    public class StoreTests
    {
        /// <summary>
        /// Null until the first OpenStore, so it also marks whether AppMain has been initialized.
        /// </summary>
        static State script;
        /// <summary>
        /// Cleared by each OpenStore and filled only by the purchaseComplete callback.
        /// </summary>
        static readonly List<string> completions = new List<string>();

        static void OpenStore(int productIndex)
        {
            if (script == null)
            {
                // Must run before the reflection below, which reads fields that Initialize sets.
                AppMain.Initialize();
                object game = typeof(AppMain).GetField("gameState", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                script = (State)typeof(GameState).GetField("script", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(game);
                // Reads arguments 1 to 3 as int, string and bool, with the bool lowercased:
                // makeIAP(1, "x") followed by a paid purchase gives "1 x true".
                script.Globals["purchaseComplete"] = new UserCallback(l => {
                    completions.Add((int)l[1] + " " + l[2].ToLString() + " " + l[3].ToBool().ToString().ToLower());
                    return 0;
                });
            }
            completions.Clear();
            // Pushes the two arguments, so that the Call below runs makeIAP(productIndex, "x")
            // with no results kept.
            script.SetStack(productIndex, "x");
            script.Call(script.Globals["makeIAP"].ToCallable(), 2, 0);
            // Six empty frames run before the test checks the scene or a message.
            for (int i = 0; i < 6; i++)
                Frame("");
        }

        static void Frame(string input)
        {
            // The line is handled before Update so that this same frame sees the input.
            SystemEvents.HandleInputLine(input);
            AppMain.Update();
            AppMain.Render();
        }

        // A touch is released on the frame after its line; a request started then finishes on the next.
        static void Press(int x, int y)
        {
            Frame("touch " + x + " " + y);
            // These three empty frames cover the frame the touch is released on and the frame the
            // request finishes on.
            for (int i = 0; i < 3; i++)
                Frame("");
        }

        static string Message()
        {
            // The dialog added last is taken as the one on top; it is cast to MessageDialog, and
            // null means no dialog is open.
            var dialogs = (List<Dialog>)typeof(UISystem).GetField("Dialogs", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            return dialogs.Count == 0 ? null : ((MessageDialog)dialogs[dialogs.Count - 1]).Message;
        }

        static List<Widget> Children(Widget w)
        {
            return (List<Widget>)typeof(Widget).GetField("Children", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
        }

        [Fact]
        public void UnpaidPurchaseBuysNothingAndBackReportsFailure()
        {
            OpenStore(0);
            // With the store reachable and unpaid, opening leaves the store scene current and
            // shows no message.
            Assert.IsType<Store.PBStore>(UISystem.CurrentScene);
            Press(165, 411);
            Assert.Null(Message());
            Assert.Empty(completions);
            // Back closes the scene, and only then is the failure reported.
            Press(689, 411);
            Assert.Null(UISystem.CurrentScene);
            Assert.Equal(new[] { "0 x false" }, completions);
        }

        [Fact]
        public void UnreachableStoreShowsSorryAndClosingItReportsFailure()
        {
            // The flag is reset in finally and covers only the opening, so later tests see a
            // reachable store even if OpenStore throws.
            InAppPurchaseDialog.SetUnreachableForTesting(true);
            try
            {
                OpenStore(0);
            }
            finally
            {
                InAppPurchaseDialog.SetUnreachableForTesting(false);
            }
            Assert.Equal("Sorry. We cannot access the store now.", Message());
            Assert.Empty(completions);
            Press(480, 370);
            Assert.Null(Message());
            Assert.Null(UISystem.CurrentScene);
            Assert.Equal(new[] { "0 x false" }, completions);
        }

        [Fact]
        public void TheStoreAndItsMessageAreDrawnWidgetByWidgetAtTheirPlaces()
        {
            InAppPurchaseDialog.SetUnreachableForTesting(true);
            try
            {
                OpenStore(1);
            }
            finally
            {
                InAppPurchaseDialog.SetUnreachableForTesting(false);
            }
            var graphics = (GraphicsContext)typeof(AppMain).GetField("graphics", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Drops the shared prefix, leaving one "x a..b y c..d" rectangle per draw in
            // presentation order.
            string draws = string.Join("|", graphics.PresentedDraws.Select(d => d.ToString().Replace("Triangles 6 texture none ", "")));
            Press(480, 370);  // closes the store for the next test
            // Title, Panel_1, the three column headers, the list, row 1 (row 0 is hidden), its check box and
            // four labels (price and ticket under their headers), Purchase, Back; then the message and its OK.
            Assert.Equal("x 20..511 y 20..56|x 37..817 y 67..439|x 131..508 y 67..103|x 510..674 y 67..103|" +
                "x 676..777 y 67..103|x 37..817 y 107..371|x 37..817 y 107..195|" +
                "x 45..101 y 123..179|x 101..145 y 133..169|x 151..471 y 133..169|x 510..674 y 133..169|" +
                "x 676..777 y 133..169|x 37..293 y 383..439|x 561..817 y 383..439|x 180..780 y 122..422|x 380..580 y 342..398", draws);
        }

        [Fact]
        public void InEitherLayoutTheHeadersListAndButtonsLieApartInsidePanel1WithinTheDesignSize()
        {
            OpenStore(0);
            var store = (Store.PBStore)UISystem.CurrentScene;
            foreach (var orientation in new[] { LayoutOrientation.Vertical, LayoutOrientation.Horizontal })
            {
                store.SetWidgetLayout(orientation);
                // Panel_1 is the root widget's second child.
                Widget panel = Children(store.RootWidget)[1];
                Assert.True(panel.X >= 0 && panel.X + panel.Width <= store.DesignWidth && panel.Y + panel.Height <= store.DesignHeight);
                Assert.Equal(6, Children(panel).Count);  // Panel_1 clips them: three headers, the list, two buttons
                for (int i = 0; i < Children(panel).Count; i++)
                {
                    Widget w = Children(panel)[i];
                    Assert.True(w.X >= 0 && w.Y >= 0 && w.X + w.Width <= panel.Width && w.Y + w.Height <= panel.Height, w.Name);
                    for (int j = 0; j < i; j++)
                    {
                        Widget o = Children(panel)[j];
                        // Two boxes are apart when one lies wholly left, right, above or below the
                        // other; shared edges count as apart.
                        Assert.True(w.X >= o.X + o.Width || o.X >= w.X + w.Width || w.Y >= o.Y + o.Height || o.Y >= w.Y + w.Height, w.Name + " " + o.Name);
                    }
                }
            }
            Press(689, 411);
            Assert.Null(UISystem.CurrentScene);
        }

        [Fact]
        public void PaidPurchaseOfTheChosenRowReportsSuccessOnceItsMessageCloses()
        {
            // Row 1, so a store that buys its first row whatever the index fails.
            InAppPurchaseDialog.SetPaidForTesting(true);
            try
            {
                OpenStore(1);
                Press(165, 411);
            }
            finally
            {
                InAppPurchaseDialog.SetPaidForTesting(false);
            }
            // The message names the product of row 1, and no completion is recorded until it is
            // closed.
            Assert.Equal("You purchased \"Extra Pins\"", Message());
            Assert.Empty(completions);
            Press(480, 370);
            Assert.Null(UISystem.CurrentScene);
            Assert.Equal(new[] { "1 x true" }, completions);
        }
    }
}
