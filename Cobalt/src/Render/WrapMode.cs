/*
 * A two-way choice for rendering code: Clamp (value 0) or Wrap (value 1).
 */
namespace Cobalt.Render
{
	public enum WrapMode
	{
		Clamp,
		Wrap
	}
}
