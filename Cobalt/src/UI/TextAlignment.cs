/*
 * UI alignments whose numbers equal the matching TextPlacement members, so casting to
 * TextPlacement keeps the meaning.
 */
using Cobalt.Render;

namespace Cobalt.UI
{
	public enum TextAlignment
	{
		Near = (int)Cobalt.Render.TextPlacement.Near,
		Center = (int)Cobalt.Render.TextPlacement.Center,
		Far = (int)Cobalt.Render.TextPlacement.Far,
		Justified = (int)Cobalt.Render.TextPlacement.Justified,
	}
}
