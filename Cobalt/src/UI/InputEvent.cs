using System;
using Cobalt.Base;

namespace Cobalt.UI {
	/// <summary>
	/// An event that the context routes to an item and its ancestors. Before each item sees it,
	/// Transform is called with that item's cumulative local-to-screen matrix and its inverse.
	/// </summary>
	public class InputEvent {
		public Item Target { get; set; }
		public Time TimeStamp { get; set; }
		public bool IsHandled { get; set; }

		public virtual void Transform(ref Matrix3x3A transform, ref Matrix3x3A inverseTransform) {
		}
	}

	/// <summary>
	/// A touch of one finger. ScreenLocation is in the context's rotated screen space, the space
	/// Context.HitTest takes; Location is recomputed from it in the space of each receiving item.
	/// </summary>
	public abstract class TouchEvent : InputEvent {
		public int TouchId { get; set; }
		public PointF ScreenLocation { get; set; }
		public PointF Location { get; private set; }

		public override void Transform(ref Matrix3x3A transform, ref Matrix3x3A inverseTransform) {
			Location = inverseTransform.MulPoint(ScreenLocation);
		}
	}

	public class TouchBeginEvent : TouchEvent {
	}

	public class TouchMoveEvent : TouchEvent {
	}

	/// <summary>
	/// The finger was lifted, or the system cancelled the touch (IsCanceled).
	/// </summary>
	public class TouchEndEvent : TouchEvent {
		public bool IsCanceled { get; set; }
	}
}
