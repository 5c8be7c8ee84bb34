using System;
using System.Collections.Generic;
using Sce.PlayStation.Core.Input;

namespace Cobalt.UI {
	/// <summary>
	/// Turns the device's touch data into routed touch events. A finger that goes down is hit
	/// tested and the item it hits captures it; that finger's move and end events go to the same
	/// item until it is lifted or the item leaves the tree.
	/// </summary>
	public class PsmTouchInputDispatcher : InputProvider {
		Dictionary<int, Item> captured = new Dictionary<int, Item>();

		public PsmTouchInputDispatcher(Context context) {
			if (context == null)
				throw new ArgumentNullException("context");

			context.AddInputProvider(this);
		}

		protected internal override void Link(Context context) {
			base.Link(context);
			captured.Clear();
		}

		protected internal override void OnItemRemoved(Item item, Item oldParent) {
			var dropped = new List<int>();
			foreach (var capture in captured) {
				if (capture.Value.IsOrIsChildOf(item))
					dropped.Add(capture.Key);
			}
			foreach (var id in dropped)
				captured.Remove(id);
		}

		/// <summary>
		/// Reads this frame's touches and routes them; called once per frame.
		/// </summary>
		public void DispatchTouchData() {
			var context = Context;
			if (context == null)
				return;

			var size = context.ScreenSize;
			foreach (var touch in Touch.GetData(0)) {
				if (touch.Skip)
					continue;

				// X and Y run from -0.5 to 0.5 across the unrotated screen.
				var pt = new PointF((touch.X + 0.5f) * size.Width, (touch.Y + 0.5f) * size.Height);
				pt = context.ApplyScreenRotationToCoord(pt);

				Item item;
				switch (touch.Status) {
				case TouchStatus.Down:
					item = context.HitTest(pt);
					if (item == null)
						break;
					// Captured before routing, so a handler that removes the item also drops it.
					captured[touch.ID] = item;
					context.Route(new TouchBeginEvent { TouchId = touch.ID, ScreenLocation = pt }, item);
					break;

				case TouchStatus.Move:
					if (captured.TryGetValue(touch.ID, out item))
						context.Route(new TouchMoveEvent { TouchId = touch.ID, ScreenLocation = pt }, item);
					break;

				case TouchStatus.Up:
				case TouchStatus.Canceled:
					if (captured.TryGetValue(touch.ID, out item)) {
						captured.Remove(touch.ID);
						context.Route(new TouchEndEvent {
							TouchId = touch.ID,
							ScreenLocation = pt,
							IsCanceled = touch.Status == TouchStatus.Canceled
						}, item);
					}
					break;
				}
			}
		}
	}
}
