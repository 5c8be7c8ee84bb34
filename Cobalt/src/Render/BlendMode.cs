/*
 * Blending choices; the UI BlendMode mirrors three of these values.
 */
namespace Cobalt.Render
{
	public enum BlendMode
	{
		PremultipliedAlpha,
		Alpha,
		Additive,
		Solid,
	}
}
