/*
 * Ordering choices for stacking; Any is zero and thus the default.
 */
namespace Cobalt.UI
{
	public enum StackOrder
	{
		Any,
		TopDown,
		BottomUp
	}
}
