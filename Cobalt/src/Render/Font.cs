using Cobalt.Data;
using Sce.PlayStation.Core;

namespace Cobalt.Render
{
	public class Font : Resource
	{
		internal int[] chars;
		internal LineMetric[] lineMetrics;
		internal GlyphMetric[] glyphMetrics;
		internal GlyphImage[] glyphImages;
		internal Texture2D[] sheets;
		internal KerningPair[] kerningPairs;
		internal int numLayers;

		public int NumLayers
		{
			get { return numLayers; }
		}

		// Returns the index of the requested character.
		// This doesn't map to the missing character in case of failure.
		internal int FindChar(int character)
		{
			// Binary search.
			int low = 0, high = chars.Length - 1;
			while (low <= high)
			{
				// Values stay small as indices, so low + high does not overflow.
				int mid = (low + high) / 2;
				int diff = chars[mid] - character;
				if (diff == 0)
					return mid;
				else if (diff > 0)
					high = mid - 1;
				else
					low = mid + 1;
			}

			return -1;
		}

		// Returns the index of the nearest metric size.
		internal int FindNearestSize(float desiredSize)
		{
			if (lineMetrics.Length == 0)
				return -1;
			for (int i = 1; i < lineMetrics.Length; i++)
			{
				float lowerSize = lineMetrics[i - 1].Size;
				float upperSize = lineMetrics[i].Size;
				if (!(desiredSize < lowerSize) && !(desiredSize > upperSize))
				{
					if (desiredSize - lowerSize <= (upperSize - desiredSize) * 0.5f)
						return i - 1;
					return i;
				}
			}
			if (desiredSize <= lineMetrics[0].Size)
				return 0;
			return lineMetrics.Length - 1;
		}

		// Returns the index of an equivalent kerning pair with respect to the first character only.
		// If multiple kerning pairs match the first character because the same character appears
		// redundantly within the font, then the index returned is unspecified.
		internal int FindKerningPair(int prevChar, int firstKerningPair, int numKerningPairs)
		{
			// Non-positive prevChar means there is no previous character, so there is no kerning.
			if (numKerningPairs == 0 || prevChar <= 0)
				return -1;

			// Binary search.
			int low = firstKerningPair, high = firstKerningPair + numKerningPairs - 1;
			while (low <= high)
			{
				int mid = (low + high) / 2;
				int diff = kerningPairs[mid].PrevChar - prevChar;
				if (diff == 0)
					return mid;
				else if (diff > 0)
					high = mid - 1;
				else
					low = mid + 1;
			}

			return -1;
		}

		internal struct LineMetric
		{
			public float Size;
			public float LineSpacing;
			public float Ascent;
			public float Descent;
			public float Spacing;
		}

		internal struct GlyphMetric
		{
			public float A;
			public float B;
			public float C;
			public int FirstKerningPair;
			public int NumKerningPairs;
		}

		internal struct KerningPair
		{
			public int PrevChar;
			public float Adjustment;
		}

		internal struct GlyphImage
		{
			public ushort SheetIndex;
			public short OffsetX, OffsetY;
			public RcU16 SrcRect;
		}
	}
}
