/*
 * Screen rotation options; None is zero and thus the default.
 */
namespace Cobalt.UI
{
	public enum ScreenRotation
	{
		None,
		Rotate90
	}
}
