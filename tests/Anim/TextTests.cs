using System;
using Cobalt.Render;
using Xunit;

namespace PopBugs.Tests
{
    /// <summary>
    /// ui.text with a font, laid out by TextLayout and drawn by Context.Render: "font" has glyphs
    /// A, B and space, 4x8 on a 64-wide sheet, advancing 6 at size 10, 10 between lines. The
    /// text item stands at (100, 100).
    /// </summary>
    public class TextTests
    {
        static GameHarness Text(string setup)
        {
            return AnimData.Game("m = ui.menu() m:show() t = ui.text() t:font('ui/font') t:textSize(10) t:offset(100, 100) m:addChild(t) " + setup);
        }

        /// <summary>Runs `lua`, then checks measure() (w h x y) and the draws of the next frame.</summary>
        static void Check(GameHarness h, string lua, string measure, string draws)
        {
            h.Calls.Clear();
            h.RunOuter(lua + " record(t:measure())");
            h.Frame();
            Assert.Equal(new[] { measure }, h.Calls);
            Assert.Equal(draws, h.DrawList());
        }

        [Fact]
        public void ATextDrawsItsStringInItsFontCentredOnItsOrigin()
        {
            using (var h = Text("t:string('AB') record(t:string(), t:textSize(), t:hAlign(), t:vAlign(), t:revealFraction(), t:clipSize())"))
            {
                Assert.Equal(new[] { "AB 10 1 1 1 -1 -1" }, h.Calls);
                // Unclipped, the 12x10 line is centred on the origin; at size 20 all doubles.
                Check(h, "", "12 10 -6 -5", "64 12 x 94..104 y 95..103");
                Check(h, "t:textSize(20)", "24 20 -12 -10", "64 12 x 88..108 y 90..106");
                Check(h, "t:font(nil)", "0 0 0 0", "");
            }
        }

        [Fact]
        public void TextAlignsInItsClipBoxWrapsAtSpacesDropsLinesBelowAndRevealsGlyphByGlyph()
        {
            using (var h = Text("t:string('AB')"))
            {
                Check(h, "t:clipSize(100, 40) t:hAlign(ui.far) t:vAlign(ui.near)", "12 10 88 0", "64 12 x 188..198 y 100..108");
                Check(h, "t:hAlign(ui.center) t:vAlign(ui.far)", "12 10 44 30", "64 12 x 144..154 y 130..138");
                // Three lines of "AB", justified from the top to the bottom of the box.
                Check(h, "t:string('AB AB AB') t:clipSize(14, 100) t:hAlign(ui.near) t:vAlign(ui.justified)", "12 100 0 0", "64 36 x 100..110 y 100..198");
                // A second line would end at 20, below the box: it is dropped.
                Check(h, "t:clipSize(14, 15) t:vAlign(ui.near)", "12 10 0 0", "64 12 x 100..110 y 100..108");
                // "AB AB" broken at its second space is stretched by 2 at its first; the space
                // glyph is an empty untextured rectangle.
                Check(h, "t:clipSize(32, 100) t:hAlign(ui.justified) t:vAlign(ui.justified)", "30 100 0 0",
                    "64 12 x 100..110 y 100..108 | 1 6 x 112..112 y 100..100 | 64 24 x 100..130 y 100..198");
                // 0.625 of 4 glyphs: two whole and the third half revealed, the fourth not drawn.
                Check(h, "t:string('ABAB') t:clipSize(-1, -1) t:vAlign(ui.near) t:revealFraction(0.625)", "24 10 0 0", "64 18 x 100..116 y 100..108");
                // The space the line broke at is no glyph: 0.6 of 4 glyphs shows three.
                Check(h, "t:string('AB AB') t:clipSize(20, -1) t:revealFraction(0.6)", "12 20 0 0", "64 18 x 100..110 y 100..118");
            }
        }

        [Fact]
        public void AGlyphScaledByGlyphScaleStaysCentredOnItsCell()
        {
            using (var h = Text(""))
            {
                var layout = new TextLayout { Font = PackTests.Find<Font>(h, "ui/font"), FontSize = 10 };
                layout.LayoutLines(new byte[] { (byte)'A' }, 0, 1, new Cobalt.Rectangle(0, 0, 100, 100));
                Func<float, string> glyph = scale =>
                {
                    layout.GlyphScale = scale;
                    layout.BeginGlyphLayout();
                    Assert.True(layout.LayoutNextGlyph(out TextLayout.Glyph g));
                    var r = g.DestRect;
                    return $"{r.Width}x{r.Height} centre {r.X + r.Width / 2},{r.Y + r.Height / 2}";
                };
                // The 4x8 glyph doubles to 8x16 around the same centre.
                Assert.Equal("4x8 centre 2,4", glyph(1));
                Assert.Equal("8x16 centre 2,4", glyph(2));
            }
        }
    }
}
