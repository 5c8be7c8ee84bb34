/*
 * Render blend modes minus Additive, sharing numeric values so integer casts between them match.
 */
using Cobalt.Render;

namespace Cobalt.UI
{
	public enum BlendMode
	{
		PremultipliedAlpha = (int)Cobalt.Render.BlendMode.PremultipliedAlpha,
		Alpha = (int)Cobalt.Render.BlendMode.Alpha,
		Solid = (int)Cobalt.Render.BlendMode.Solid
	}
}
