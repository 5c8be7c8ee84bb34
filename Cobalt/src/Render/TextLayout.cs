using Cobalt.Base;
using Sce.PlayStation.Core;
using System;

namespace Cobalt.Render
{
	/// <summary>
	///  文字を配置する際の揃え方を表す列挙型です。
	/// </summary>
	public enum TextPlacement {
		/// <summary>配置領域の始点に詰めて揃えます。</summary>
		Near,
		/// <summary>配置領域の中央に寄せて揃えます。</summary>
		Center,
		/// <summary>配置領域の終点に詰めて揃えます。</summary>
		Far,
		/// <summary>文章の各行について、大きさが配置領域いっぱいに広がるよう間隔を調整して揃えます。</summary>
		Justified
	}

	/// <summary>
	/// テキストの表示に必要なレイアウト化を行うクラスです。
	/// </summary>
	/// <remarks>
	/// レイアウト化とは、画面に配置するグリフの位置や大きさを決めることです。
	/// このクラスは指定した条件にあわせて文字列を折り返す方法を決めます。
	/// </remarks>
	public class TextLayout {
		/// <summary>
		/// The text being laid out.
		/// </summary>
		byte[] text;

		/// <summary>
		/// The index of the first character in the given text.
		/// </summary>
		int textIndex;

		/// <summary>
		/// The number of characters in the given text.
		/// </summary>
		int textLength;

		/// <summary>
		/// Stores the layout of each line of the text.
		/// </summary>
		SList<LineLayout> lines;

		float lineScale;

		int cursorPos;
		int lineIndex;
		int glyphTextOffset;
		int glyphIndex;

		TextFormattingStack formatStack = new TextFormattingStack();

		float xpos;
		float prevKerningComponent;
		int prevChar;

		int sizeIndex;

		Font.LineMetric lineMetric;

		/// <summary> 横方向の文字の配置を指定します。 </summary>
		public TextPlacement HorizontalPlacement {
			get;
			set;
		}

		/// <summary> 縦方向の文字の配置を指定します。 </summary>
		public TextPlacement VerticalPlacement {
			get;
			set;
		}

		/// <summary> スペースで行が折り返すかのフラグです。 </summary>
		public bool DontWrap {
			get;
			set;
		}

		/// <summary> 横方向のクリッピングを行うかのフラグです。 </summary>
		public bool HorizontalClipping {
			get;
			set;
		}

		/// <summary> 縦方向のクリッピングを行うかのフラグです。 </summary>
		public bool VerticalClipping {
			get;
			set;
		}

		/// <summary> 整数で座標をクリッピングするかのフラグです。 </summary>
		public bool UseIntegerSnapping {
			get;
			set;
		}

		/// <summary> 用いる書体です。 </summary>
		public Font Font {
			get;
			set;
		}
		/// <summary> 用いる文字のサイズです。 </summary>
		public float FontSize {
			get;
			set;
		}

		/// <summary> 用いる書体のレイヤーです。 </summary>
		public int FontLayer {
			get;
			set;
		}

		/// <summary> 文字のデフォルトの色です。 </summary>
		/// <value>The default color.</value>
		public Rgba DefaultColor {
			get;
			set;
		}

		/// <summary> 文字の拡大率です。 </summary>
		/// <value>The glyph scale.</value>
		public float GlyphScale {
			get;
			set;
		} 

		/// <summary> 文字のオフセットです。 </summary>
		public PointF GlyphOffset {
			get;
			set;
		}

		/// <summary> テキストのフォーマッタです。 </summary>
		public ITextFormatHandler TextFormatter {
			get;
			set;
		}

		/// <summary>
		/// Creates a text layout with integer snapping, white text,
		/// unit glyph scale and a font size of 12.
		/// </summary>
		public TextLayout() {
			UseIntegerSnapping = true;
			DefaultColor = new Rgba (255, 255, 255, 255);
			GlyphScale = 1.0f;
			FontSize = 12.0f;
		}

		/// <summary>
		/// Each glyph can have one of these types.
		/// </summary>
		public enum GlyphType {
			/// <summary>
			/// Nothing to draw. It is zero, so a default glyph reads as Null.
			/// </summary>
			Null,

			/// <summary>
			/// Represents a white-space character.
			/// </summary>
			Space,

			/// <summary>
			/// Represents the caret position.
			/// </summary>
			Caret,

			/// <summary>
			/// Represents an ordinary character to display.
			/// </summary>
			Glyph
		}

		/// <summary>
		/// Represents the layout of each line.
		/// </summary>
		public struct LineLayout {
			/// <summary>
			/// The index of the first glyph of this line.
			/// </summary>
			public int Index;

			/// <summary>
			/// The number of glyphs in this line.
			/// </summary>
			public int Length;

			/// <summary>
			/// The number of bytes in the text comprising this line.
			/// </summary>
			public int ByteLength;

			/// <summary>
			/// Layout bounds of this line, in the same space as the clipping rect.
			/// </summary>
			public RectangleF Bounds;

			/// <summary>
			/// The amount of space to add between words during justification.
			/// This is the amount of space in the Bounds rect that should be allocated
			/// to white-space characters.
			/// </summary>
			public float XJustify;
		}

		/// <summary>
		///  文字の配置情報を表すレイアウトのための構造体です。
		/// </summary>
		/// <remarks>
		/// <para>
		/// TextLayout.BeginGlyphLayoutメソッドで始まり、
		/// そのあと配置される文字の数だけTextLayout.LayoutNextGlyphメソッドを
		/// 呼ぶことで得ます。
		/// </para>
		/// </remarks>
		public struct Glyph {
			/// <summary>
			/// The type of this glyph.
			/// The rendering can handle differently different types of glyphs.
			/// For example, a cursor glyph can be rendered as animated line.
			/// </summary>
			public GlyphType Type;

			/// <summary>
			/// The index of this glyph in the layout.
			/// </summary>
			public int Index;

			/// <summary>
			/// The sheet of this glyph.
			/// </summary>
			public Texture2D Sheet;

			/// <summary>
			/// The rect of the glyph in the sheet, in pixels.
			/// </summary>
			public Rectangle SheetRect;

			/// <summary>
			/// The destination rect where the glyph should be copied to, in screen coordinates.
			/// </summary>
			public RectangleF DestRect;

			/// <summary>
			/// The color for rendering this glyph.
			/// </summary>
			public Rgba Color;
		}

		/// <summary>
		/// Number of lines produced by the last layout pass.
		/// </summary>
		public int LineCount {
			get { return lines.Count; }
		}

		/// <summary>
		/// Returns the number of laid-out letters.
		/// </summary>
		/// <returns>The number of laid-out characters.</returns>
		public int GetCharacterCount() {
			// Only glyphs counted into lines are included. Characters missing from the font and
			// format bytes are not.
			int total = 0;
			for (int i = 0; i < lines.Count; i++) {
				total += lines [i].Length;
			}
			return total;
		}

		/// <summary>
		/// Resets the text layout.
		/// </summary>
		public void Clear() {
			this.text = null;
			this.textIndex = this.textLength = 0;
			lines.Clear();
		}

		/// <summary>
		/// Lay out text and calculate bounding boxes of all the lines it spans,
		/// positioned within the clipping rect.
		/// </summary>
		public int LayoutLines (byte[] text, int index, int count, Rectangle clipRect,
			int maxLines = int.MaxValue,
			int maxCharsPerLine = int.MaxValue) {
			if (text == null) {
				throw new ArgumentNullException ("text");
			}
			// Index and count must describe a range inside the array.
			if (index < 0 || count < 0 || (text.Length - index) < count) {
				throw new ArgumentOutOfRangeException ();
			}
			if (maxLines < 0 || maxCharsPerLine < 0) {
				throw new ArgumentOutOfRangeException ();
			}

			Font font = this.Font;
			if (font == null) {
				throw new InvalidOperationException ("Can't do layout with a null font.");
			}

			Font.GlyphMetric[] glyphMetrics = font.glyphMetrics;
			Font.KerningPair[] kerningPairs = font.kerningPairs;

			// Reset old state from a previous layout.
			this.lines.Clear ();

			// Set up state for this layout run.
			this.text = text;
			this.textIndex = index;
			this.textLength = count;

			// If there's nothing to layout, we're done.
			if (count == 0) {
				return 0; // done
			}

			// Locate closest size in font, not necessarily an exact match.
			int sizeIndex = font.FindNearestSize (FontSize);
			if (sizeIndex < 0) {
				return 0; // font does not have any metrics
			}

			// Calculate line spacing.
			var lineMetric = font.lineMetrics [sizeIndex];
			// Font metrics are in units of the nearest stored size. For example, FontSize 18 on a
			// 12-point size gives a scale of 1.5.
			float lineScale = FontSize / lineMetric.Size;

			// Decode the text into lines and pack glyphs into lines.
			// Lines must always remain contiguous because justification depends on the
			// x positions of each character (extra spaces may be inserted in the middle).
			int endIndex = index + count;
			var formatter = TextFormatter;
			// Glyph metrics are stored one block per size, each chars.Length entries long. For
			// example, size index 2 with 100 chars starts at entry 200.
			int charMapOffset = sizeIndex * font.chars.Length;
			while (index < endIndex && lines.Count < maxLines) {
				int numSpaces = 0;
				float widthBeforeLastSpace = 0.0f;
				int lengthBeforeLastSpace = 0;
				int indexBeforeLastSpace = index;
				int prevChar = -1;
				float prevKerningComponent = 0.0f;
				bool firstCharInLine = true;

				// Set up state for this line.
				LineLayout line = new LineLayout ();
				line.Index = index;
				// Y is relative to the top of the text here. The vertical placement pass below
				// later scales it and offsets it into the clip rect.
				line.Bounds.Y = lineMetric.LineSpacing * lineScale * lines.Count;
				line.Bounds.Height = (lineMetric.Ascent + lineMetric.Descent) * lineScale; // initial guess

				// Pack glyphs into the line until it becomes full.
				while (index < endIndex) {
					// Skip format controls.
					if (formatter != null) {
						// Format control bytes take no width, so they are skipped without
						// affecting spacing or kerning state.
						int next = formatter.SkipFormatChars (text, index, endIndex - index);
						if (next != index) {
							index = next;
							continue;
						}
					}

					// Decode next UTF-8 character.
					int ch;
					int csize = Base.Utf8.Decode (text, index, endIndex - index, out ch);
					if (csize < 0) {
						// Malformed UTF-8 ends layout and returns 0.
						return 0;
					}
					index += csize;
					if (csize == 0) {
						break;
					}

					// Hit a newline, break here.
					if (ch == '\n') {
						// Step back onto the newline so this line's ByteLength leaves it out. The
						// skip after horizontal placement then moves past it, so the next line
						// starts on the byte after it.
						--index;
						break;
					}

					// Fetch text metrics.
					int charIndex = font.FindChar (ch);
					if (charIndex < 0) {
						// Font doesn't have this glyph, skip to next character.
						continue;
					}
					var glyphMetric = glyphMetrics [charMapOffset + charIndex];

					// Remember the position and metrics before the last space character.
					// Justified text must be broken at white space so we remember enough
					// information to restore the line layout to where it was before the
					// space was added if the line ends up being too long.
					if (ch == ' ') {
						indexBeforeLastSpace = index - 1;
						widthBeforeLastSpace = line.Bounds.Width;
						lengthBeforeLastSpace = line.Length;
						numSpaces += 1;
					}

					// Calculate the position and width of the next character.
					float nextWidth;
					// A negative left bearing on the first glyph is clamped to 0, so the glyph
					// never starts left of the line origin.
					if (firstCharInLine) {
						// The first character lends its left-side bearing to the overall
						// width of the line so that the preceding cursor (if present) doesn't
						// overlap the glyph.
						nextWidth = Math.Max (glyphMetric.A, 0.0f) + glyphMetric.B;
						firstCharInLine = false;
					} else {
						// The subsequent characters add the kerning component from
						// the previous character, including the advance width and
						// left-side bearing.
						nextWidth = prevKerningComponent
							+ lineMetric.Spacing
							+ glyphMetric.A
							+ glyphMetric.B;

						// Apply kerning, which may increase or decrease the distance
						// between the previous character and the given one.
						int pair = font.FindKerningPair (prevChar, glyphMetric.FirstKerningPair, glyphMetric.NumKerningPairs);
						if (pair != -1) {
							nextWidth += kerningPairs [pair].Adjustment;
						}
					}
					// Kerning and bearings are all in font-size units, so one multiply converts
					// the whole step to pixels.
					nextWidth *= lineScale;

					// Set up parameters for next iteration.
					prevKerningComponent = glyphMetric.C;
					prevChar = ch;

					// Check whether adding this glyph will exceed the bounds of the container.
					if (HorizontalClipping && line.Bounds.Width + nextWidth > clipRect.Width) {
						// Too long, it won't fit, so chop the line here.
						// In this case greedily break at the last space character to preserve
						// the spaces because the justifier doesn't add new spaces, it just
						// subdivides existing ones.

						// Rewind to the most recent space and roll-back the state of the
						// line to exclude the last character so that justification works correctly.
						if (!DontWrap && numSpaces > 0) {
							// Index lands on the space byte itself. ByteLength then stops before
							// the space, and the separator skip further down moves past it, so
							// neither line contains that space.
							index = indexBeforeLastSpace;
							numSpaces -= 1;
							line.Bounds.Width = widthBeforeLastSpace;
							line.Length = lengthBeforeLastSpace;
							// For now XJustify holds the number of spaces left inside the line,
							// not pixels. It is turned into pixels per space during placement.
							// Only lines broken at a space get a count, so lines ending at a
							// newline or at the end of the text are never stretched.
							line.XJustify = numSpaces;
						}

						// If we didn't add at least one character then we never will,
						// so truncate it after a single character.
						else if (line.Length == 0) {
							// A single glyph wider than the box still gets its own line. Otherwise
							// this loop would never move forward. The glyph's bytes are already
							// consumed, so it ends up clipped.
							line.Bounds.Width = nextWidth;
							line.Length = 1;
						}
						break;
					}

					// Include the character in the line and continue then next one.
					line.Bounds.Width += nextWidth;
					line.Length += 1;
					if (line.Length >= maxCharsPerLine) {
						break;
					}
				}

				// Check whether we have exceeded the vertical limits of the container.
				if (VerticalClipping
					&& line.Bounds.Y + line.Bounds.Height > clipRect.Height) {
					// A line that would overflow vertically is dropped, not added, and layout
					// stops there. Its bytes are then never drawn.
					break;
				}

				// Record the number of bytes consumed by this line.
				line.ByteLength = index - line.Index;

				// Determine horizontal placement of the line.
				switch (HorizontalPlacement) {
					case TextPlacement.Near:
						// XJustify may still hold a space count from wrapping, so every
						// non-justified placement must zero it before glyph layout adds it after
						// spaces.
						line.XJustify = 0;
						break;
					case TextPlacement.Center:
						line.Bounds.X = (clipRect.Width - line.Bounds.Width) / 2;
						line.XJustify = 0;
						break;
					case TextPlacement.Far:
						line.Bounds.X = clipRect.Width - line.Bounds.Width;
						line.XJustify = 0;
						break;
					case TextPlacement.Justified:
						if (line.XJustify > 0) {
							// Spreads the leftover width evenly over the spaces. For example, clip
							// width 200, line width 170 and 3 spaces give 10 extra pixels after
							// each space.
							line.XJustify = (clipRect.Width - line.Bounds.Width) / line.XJustify;
						}
						break;
				}

				// Skip past the newline or space if we hit one.
				if (index < endIndex && (text [index] == '\n' || text [index] == ' ')) {
					index += 1;
				}

				// We're done with this line.
				lines.Add (line);
			}

			if (lines.Count == 0) {
				return 0;
			}

			// Position the lines vertically within the clipping rect.
			var lastLine = lines [lines.Count - 1];
			float lineScaleY = 1;
			float offsetY = clipRect.Y;
			float totalHeight = lastLine.Bounds.Y + lastLine.Bounds.Height;
			switch (VerticalPlacement) {
				case TextPlacement.Center:
					offsetY += (clipRect.Height - totalHeight) / 2;
					break;
				case TextPlacement.Far:
					offsetY += (clipRect.Height - totalHeight);
					break;
				case TextPlacement.Justified:
					// The last line ends at the bottom, as with Far. A single line has Y 0 and
					// cannot be spread out, so it is centred instead.
					if (lastLine.Bounds.Y > 0) {
						lineScaleY = (clipRect.Height - lastLine.Bounds.Height) / lastLine.Bounds.Y;
					} else {
						offsetY += (clipRect.Height - totalHeight) / 2;
					}
					break;
                case TextPlacement.Near:
				default:
					break;
			}
			for (int i = 0; i < lines.Count; i++) {

				// Add the clipRect origin to the line bounds.
				lines.Items [i].Bounds.X += clipRect.X;

				// Position along the y axis.
				lines.Items [i].Bounds.Y = lines.Items [i].Bounds.Y * lineScaleY + offsetY;

				// Round the origin down to whole pixels when performing integer snapping.
				if (UseIntegerSnapping) {
					// Only line origins are floored. Glyph positions inside a line are snapped
					// separately at glyph layout.
					lines.Items [i].Bounds.X = (float)Math.Floor (lines.Items [i].Bounds.X);
					lines.Items [i].Bounds.Y = (float)Math.Floor (lines.Items [i].Bounds.Y);
				}
			}

			// The last line height should be expanded to account for the bottom-most
			// line feed descent if the line spacing is greater than the height of the
			// line.  In other words, at least add enough vertical space below as there
			// is ascender space so that text aligns nicely.
			lines.Items [lines.Count - 1].Bounds.Height += Math.Max (0, lineMetric.LineSpacing
				- (lineMetric.Ascent + lineMetric.Descent)) * lineScale;

			return lines.Count;
		}

		/// <summary>
		/// Calculate the bounding box of text according to the last layout
		/// performed by LayoutLines(...).
		/// </summary>
		public RectangleF GetLayoutBounds() {
			if (lines.Count == 0) {
				return RectangleF.Empty;
			} else {
				var resultBounds = lines [0].Bounds;
				for (int i = 1; i < lines.Count; ++i) {
					resultBounds = RectangleF.Union (resultBounds, lines [i].Bounds);
				}
				return resultBounds;
			}
		}

		/// <summary>
		/// Lays out the glyphs in the whole text, one glyph at a time.
		/// After calling BeginGlyphLayout you must pull glyphs out sequentially
		/// until the method returns false or is terminated because you're finished with it.
		/// </summary>
		/// <param name="cursorPos">The cursorPos.</param>
		public void BeginGlyphLayout (int cursorPos = -1) {
			Font font = this.Font;
			if (font == null) {
				throw new InvalidOperationException ("Can't do layout with a null font.");
			}
			this.cursorPos = cursorPos;
			// -1 is the sentinel meaning "start the next line"; lineIndex -1 makes the first
			// advance land on line 0.
			this.glyphTextOffset = -1;
			this.lineIndex = -1;

			sizeIndex = font.FindNearestSize (FontSize);
			// Layout must already have been run with the same Font and FontSize, or the line data
			// will not match these metrics.
			lineMetric = font.lineMetrics [sizeIndex];
			formatStack.Clear ();
			formatStack.Color = DefaultColor;
			formatStack.DefaultColor = DefaultColor;
			lineScale = FontSize / lineMetric.Size;
		}

		/// <summary>
		/// Routine for layout text character by character.
		/// You should call it in a while loop until it returns false and fetch a character glyph,
		/// render it in application specific manner and then repeat the process
		/// until glyph is false.
		/// This method outputs glyph information into its specified argument, which consists of:
		/// <ul>
		/// <li> 文字の種類</li>
		/// <li> 文字のインデックス</li>
		/// <li> 文字のシートとシート上の領域</li>
		/// <li> 描画先の領域</li>
		/// <li> 文字の色</li>
		/// </ul>
		/// </summary>
		/// <returns><c>true</c>, if glyph was fetched, <c>false</c> otherwise.</returns>
		/// <param name="ret">Glyph information.</param>
		public bool LayoutNextGlyph(out TextLayout.Glyph ret) {

			LineLayout line;
			bool firstCharInLine;
			PointF origin;
			float scale;
			int lineEnd;

			// Lay out the next glyph.
			while (true) {
				// Advance to the next line.
				if (glyphTextOffset == -1) {
					if ((lineIndex += 1) >= lines.Count) {
						ret = new Glyph ();
						return false; // done
					}

					// Initialize all the glyph state.
					if (lineIndex == 0) glyphIndex = 0;
					line = lines.Items [lineIndex];
					firstCharInLine = true;
					xpos = 0;
					prevKerningComponent = 0;
					prevChar = -1;
					glyphTextOffset = line.Index;
				} else {
					line = lines.Items [lineIndex];
					firstCharInLine = false;
				}

				// Initialize new glypyh.
				ret.Index = glyphIndex;

				// Calculate text drawing origin in pixels.
				origin = GlyphOffset; // copy default origin
				origin.X += line.Bounds.X;
				origin.Y += line.Bounds.Y;

				// Calculate scale.
				scale = lineScale * GlyphScale;

				// Return the caret glyph.
				if (cursorPos == 0) {
					ret.Type = GlyphType.Caret;
					ret.Sheet = null;
					ret.SheetRect = new Rectangle ();

					// Just draw a 1 pixel line.
					float height = (lineMetric.Ascent + lineMetric.Descent) * scale;
					float offset = 0;
					// The caret sits one scaled pixel to the right of the current pen position, so
					// it does not touch the previous glyph.
					ret.DestRect.X = origin.X + xpos + 1 * scale;
					ret.DestRect.Y = origin.Y + offset;
					ret.DestRect.Width = 1;
					ret.DestRect.Height = height;

					// Led the caller render the cursor.
					ret.Color = formatStack.Color;
					cursorPos = -1;
					return true;
				}

				// Format text.
				lineEnd = line.Index + line.ByteLength;
				var formatter = TextFormatter;
				while (formatter != null && glyphTextOffset < lineEnd) {
					int next = formatter.ParseFormatChars (text, glyphTextOffset,
						lineEnd - glyphTextOffset, formatStack);
					// The formatter returns the number of bytes it consumed; 0 means the next byte
					// is a real character.
					if (next == 0) {
						break;
					}
					glyphTextOffset += next;
				}

				// We're done if we reached the end of the line.
				if (glyphTextOffset >= lineEnd) {
					// Reached end of line.
					glyphTextOffset = -1; // advance to next line
				} else {
					// Got a glyph.
					break;
				}
			}

			// Advance the cursor.
			if (cursorPos > 0) {
				cursorPos--;
			}

			int ch;
			int csize = Base.Utf8.Decode (text, glyphTextOffset,
				lineEnd - glyphTextOffset, out ch);
			// A decode failure or a zero code point ends glyph iteration entirely, not just the
			// line.
			if (csize <= 0 || ch <= 0) {
				ret = new Glyph ();
				return false;
			}
			glyphTextOffset += csize;

			// Decode next character and get glyph metrics.

			Font font = this.Font;

			int charIndex = font.FindChar (ch);
			if (charIndex < 0) {
				// Unlike line layout, which skips unknown chars, here they are drawn with glyph 0.
				charIndex = 0; // revert to default glyph
			}
			var glyphMetric = font.glyphMetrics [sizeIndex * font.chars.Length + charIndex];

			// Calculate the position along the x axis.
			if (firstCharInLine) {
				// The first character lends its left-side bearing to the overall
				// width of the line so that the preceding cursor (if present) doesn't
				// overlap the glyph.
				xpos += Math.Max (0, glyphMetric.A) * lineScale;
			} else {
				// The subsequent characters add the kerning component from
				// the previous character, including the advance width and
				// left-side bearing.
				xpos += (prevKerningComponent
					+ glyphMetric.A
					+ lineMetric.Spacing)
					* lineScale;

				// Apply kerning, which may increase or decrease the distance
				// between the previous character and the given one.
				int pair = font.FindKerningPair (prevChar, glyphMetric.FirstKerningPair,
					glyphMetric.NumKerningPairs);
				if (pair >= 0) {
					xpos += font.kerningPairs [pair].Adjustment * lineScale;
				}
			}
			// Only the output is floored. xpos keeps its fraction so rounding does not build up
			// along the line.
			float nextX = (UseIntegerSnapping ? (float)Math.Floor (xpos) : xpos);

			if (ch == ' ') {
				ret.Type = GlyphType.Space;
				ret.Sheet = null;
				ret.SheetRect = new Rectangle ();
				ret.DestRect.X = origin.X + nextX;
				ret.DestRect.Y = origin.Y; // top of line
				ret.DestRect.Width = 0; // ignored for space character
				ret.DestRect.Height = lineMetric.Spacing * scale;

				// Justify extra width across spaces.
				xpos += line.XJustify;
			} else {
				// Images are stored per size, then per layer, then per char. For example, size 1,
				// 2 layers, layer 1 and 100 chars gives (1*2+1)*100 = 300 as the block start.
				var glyphImage = font.glyphImages [(sizeIndex * font.numLayers + FontLayer) * font.chars.Length + charIndex];

				ret.Type = GlyphType.Glyph;
				ret.Sheet = font.sheets [glyphImage.SheetIndex];
				ret.SheetRect.X = glyphImage.SrcRect.X;
				ret.SheetRect.Y = glyphImage.SrcRect.Y;
				ret.SheetRect.Width = glyphImage.SrcRect.Width;
				ret.SheetRect.Height = glyphImage.SrcRect.Height;
				ret.DestRect.X = origin.X + nextX + glyphImage.OffsetX * scale;
				ret.DestRect.Y = origin.Y + glyphImage.OffsetY * scale;
				ret.DestRect.Width = glyphImage.SrcRect.Width * scale;
				ret.DestRect.Height = glyphImage.SrcRect.Height * scale;

				// Text scaling should happen around center.
				if (this.GlyphScale != 1.0f) {
					// This keeps a scaled glyph centred on its cell. For example, lineScale 1 and
					// GlyphScale 2 give -0.5, moving X left by half the source width.
					float centeringScale = lineScale * (1.0f - GlyphScale) * 0.5f;
					ret.DestRect.X += glyphImage.SrcRect.Width * centeringScale;
					ret.DestRect.Y += glyphImage.SrcRect.Height * centeringScale;
				}
			}
			ret.Color = formatStack.Color;

			// Calculate the position along the x axis.
			xpos += glyphMetric.B * lineScale;

			// Prepare for next iteration.
			prevKerningComponent = glyphMetric.C;
			prevChar = ch;
			glyphIndex++;
			return true;
		}
	}

}
