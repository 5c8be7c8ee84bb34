/*
 * Looping options for animations; None is zero and thus the default.
 */
using Cobalt.Base;

namespace Cobalt.UI
{
	public enum AnimationLoopingMode
	{
		None,
		Repeat,
		PingPong,
		Hold
	}
}
