/*
 * Builds a Font from a packed resource in two steps. ConstructResource sizes every array from the
 * header. LoadResource then fills those arrays from the stream in a fixed order: sheet references,
 * character codes, line metrics, glyph metrics, kerning pairs, then glyph images. Each read must
 * match the stream layout exactly.
 */
using Cobalt.Data;

namespace Cobalt.Render
{
	public class FontLoader : ResourceLoader
	{
		public override Resource ConstructResource(ResourceInfo info)
		{
			// Header layout: character count as an int32 at 0, size count as an int16 at 4, sheet
			// count as an int16 at 6, layer count at 8, kerning pair count at 12.
			int numChars = info.Header.GetInt32(0x00);
			int numLineMetrics = info.Header.GetInt16(0x04);
			int numSheets = info.Header.GetInt16(0x06);
			int numLayers = info.Header.GetInt32(0x08);
			int numKerningPairs = info.Header.GetInt32(0x0c);

			return new Font
			{
				chars = new int[numChars],
				lineMetrics = new Font.LineMetric[numLineMetrics],
				glyphMetrics = new Font.GlyphMetric[numLineMetrics * numChars],
				glyphImages = new Font.GlyphImage[numLineMetrics * numLayers * numChars],
				sheets = new Texture2D[numSheets],
				kerningPairs = new Font.KerningPair[numKerningPairs],
				numLayers = numLayers,
			};
		}

		public override void LoadResource(Resource res, PackLoader.ResourceStream data)
		{
			Font font = (Font)res;
			Texture2D[] sheets = font.sheets;
			for (int i = 0; i != sheets.Length; i++)
				sheets[i] = (Texture2D)data.ReadReference();
			data.Read(font.chars, 0, font.chars.Length);

			Font.LineMetric[] lineMetrics = font.lineMetrics;

			for (int i = 0; i != lineMetrics.Length; i++)
			{
				lineMetrics[i].Size = data.ReadSingle();
				lineMetrics[i].LineSpacing = data.ReadSingle();
				lineMetrics[i].Ascent = data.ReadSingle();
				lineMetrics[i].Descent = data.ReadSingle();
				// Spacing is not stored in the stream, so it starts at zero.
				lineMetrics[i].Spacing = 0.0f;
			}

			Font.GlyphMetric[] glyphMetrics = font.glyphMetrics;
			// FirstKerningPair is a running sum of the earlier counts. Counts 2, 0, 3 give starts
			// 0, 2, 2. Each glyph's pairs therefore form a contiguous slice of kerningPairs, which
			// Font.FindKerningPair searches.
			int firstKerningPair = 0;
			for (int i = 0; i != glyphMetrics.Length; i++)
			{
				glyphMetrics[i].A = data.ReadSingle();
				glyphMetrics[i].B = data.ReadSingle();
				glyphMetrics[i].C = data.ReadSingle();
				glyphMetrics[i].FirstKerningPair = firstKerningPair;
				glyphMetrics[i].NumKerningPairs = data.ReadInt32();
				firstKerningPair += glyphMetrics[i].NumKerningPairs;
			}

			Font.KerningPair[] kerningPairs = font.kerningPairs;
			for (int i = 0; i != kerningPairs.Length; i++)
			{
				kerningPairs[i].PrevChar = data.ReadInt32();
				kerningPairs[i].Adjustment = data.ReadSingle();
			}

			Font.GlyphImage[] glyphImages = font.glyphImages;
			for (int i = 0; i != glyphImages.Length; i++)
			{
				glyphImages[i].SheetIndex = data.ReadUInt16();
				glyphImages[i].OffsetX = data.ReadInt16();
				glyphImages[i].OffsetY = data.ReadInt16();
				glyphImages[i].SrcRect.X = data.ReadUInt16();
				glyphImages[i].SrcRect.Y = data.ReadUInt16();
				glyphImages[i].SrcRect.Width = data.ReadUInt16();
				glyphImages[i].SrcRect.Height = data.ReadUInt16();
			}
		}
	}
}
