using System;
using Henchmen.Lua;

namespace Cobalt.UI {
	/// <summary>
	/// An item that holds an ordered list of children, bottom-most first. The group holds one
	/// reference on each child and releases them all on its own final release.
	/// </summary>
	public class Group : Item {
		SList<Item> children;

		public Group(Context context)
		: base(context) {
			Metatable = context.mtGroup;
		}

		/// <summary>
		/// Adds the item on top of the other children; it must not have a parent yet.
		/// </summary>
		public void AddChild(Item item) {
			AdoptChild(item);
			children.Add(item);
			HasChildren = true;
		}

		/// <summary>
		/// Detaches the item and drops the group's reference, which may destroy it. Throws when the
		/// item is not a child of this group.
		/// </summary>
		public void RemoveChild(Item item) {
			children.Remove(item);
			HasChildren = children.Count != 0;
			ReleaseChild(item);
		}

		public void MoveChildToTop(Item item) {
			if (children.Remove(item))
				children.Add(item);
		}

		public void MoveChildToBottom(Item item) {
			if (children.Remove(item))
				children.Insert(0, item);
		}

		/// <summary>
		/// BottomUp index 0 is the bottom-most child; TopDown index 0 is the top-most one.
		/// </summary>
		protected internal override Item GetChild(int index, StackOrder order) {
			if (order == StackOrder.TopDown)
				index = children.Count - index - 1;

			if (index < 0 || index >= children.Count)
				return null;

			return children.Items[index];
		}

		protected override void OnFinalRelease() {
			// Top-most first, each child leaving the list before its reference is dropped.
			for (int i = children.Count - 1; i >= 0; i--) {
				var child = children.Items[i];
				children.RemoveAt(i);
				ReleaseChild(child);
			}
			HasChildren = false;

			base.OnFinalRelease();
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();
			result.Add(ScriptHelpers.Name_AddChild, new UserCallback(Script_AddChild));
			result.Add(ScriptHelpers.Name_RemoveChild, new UserCallback(Script_RemoveChild));
			return result;
		}

		private static int Script_AddChild(Thread l) {
			var self = (Group)(Table)l[1];
			self.AddChild((Item)(Table)l[2]);
			return 0;
		}

		private static int Script_RemoveChild(Thread l) {
			var self = (Group)(Table)l[1];
			self.RemoveChild((Item)(Table)l[2]);
			return 0;
		}
	}

	/// <summary>
	/// A group that calls its onClick callback when a touch begins on one of its hit-tested
	/// children and ends over the button again. A later touch that begins on it takes over.
	/// </summary>
	public class Button : Group {
		bool isPressed;
		int pressedTouchId;

		public Button(Context context)
		: base(context) {
			Metatable = context.mtButton;
			// Touches must reach the children that give the button its area.
			IsHitTested = true;
		}

		protected internal override void HandleEvent(InputEvent ev) {
			var begin = ev as TouchBeginEvent;
			if (begin != null) {
				// The innermost button on the route takes the touch.
				if (begin.IsHandled)
					return;
				isPressed = true;
				pressedTouchId = begin.TouchId;
				begin.IsHandled = true;
				return;
			}

			var end = ev as TouchEndEvent;
			if (end != null && isPressed && end.TouchId == pressedTouchId) {
				isPressed = false;
				if (end.IsCanceled)
					return;

				// The end event goes to the item the touch began on, so the release point is hit
				// tested again to know whether it is still over the button.
				var hit = Context.HitTest(end.ScreenLocation);
				if (hit != null && hit.IsOrIsChildOf(this))
					RunCallback(ScriptHelpers.Name_OnClick);
			}
		}

		internal static Table ConstructMethodTable() {
			return new Table();
		}
	}

	/// <summary>
	/// A group that follows the latest touch which begins on one of its hit-tested children: its
	/// offset moves by the drag delta, measured in its parent's space.
	/// </summary>
	public class DragGroup : Group {
		bool isDragging;
		int dragTouchId;
		PointF dragPoint;

		public DragGroup(Context context)
		: base(context) {
			Metatable = context.mtDragGroup;
			IsHitTested = true;
		}

		protected internal override void HandleEvent(InputEvent ev) {
			var begin = ev as TouchBeginEvent;
			if (begin != null) {
				isDragging = true;
				dragTouchId = begin.TouchId;
				dragPoint = ToParentSpace(begin.Location);
				return;
			}

			var move = ev as TouchMoveEvent;
			if (move != null && isDragging && move.TouchId == dragTouchId) {
				// The parent's space does not move with the offset, so the last point stays valid.
				var pt = ToParentSpace(move.Location);
				var offset = Offset;
				Offset = new Vec2(offset.X + pt.X - dragPoint.X, offset.Y + pt.Y - dragPoint.Y);
				dragPoint = pt;
				return;
			}

			var end = ev as TouchEndEvent;
			if (end != null && end.TouchId == dragTouchId)
				isDragging = false;
		}

		PointF ToParentSpace(PointF ptLocal) {
			Matrix3x3A transform;
			GetTransform(out transform);
			return transform.MulPoint(ptLocal);
		}

		internal static Table ConstructMethodTable() {
			return new Table();
		}
	}

	/// <summary>
	/// A group whose children are hit tested and drawn only inside ClipRect, in local space. With
	/// DoScissor the drawing is scissored; without it the rectangle only culls.
	/// </summary>
	public class ClipGroup : Group {
		public ClipGroup(Context context)
		: base(context) {
			Metatable = context.mtClipGroup;
			DoScissor = true;
		}

		public RectangleF ClipRect { get; set; }
		public bool DoScissor { get; set; }

		internal static Table ConstructMethodTable() {
			var result = new Table();
			result.Add(ScriptHelpers.Name_ClipRect, new UserCallback(Script_ClipRect));
			result.Add(ScriptHelpers.Name_DoScissor, new UserCallback(Script_DoScissor));
			return result;
		}

		private static int Script_ClipRect(Thread l) {
			var self = (ClipGroup)(Table)l[1];

			// All four values are needed to set; with fewer it only reads. The rectangle is
			// returned either way.
			if (l.StackTop >= 5)
				self.ClipRect = new RectangleF((float)l[2], (float)l[3], (float)l[4], (float)l[5]);

			var rect = self.ClipRect;
			return l.SetStack(rect.X, rect.Y, rect.Width, rect.Height);
		}

		private static int Script_DoScissor(Thread l) {
			var self = (ClipGroup)(Table)l[1];

			if (l.StackTop >= 2)
				self.DoScissor = l[2].ToBool();

			return l.SetStack(self.DoScissor);
		}
	}
}
