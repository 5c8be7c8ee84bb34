using System;

namespace Cobalt.UI {
	/// <summary>
	/// A source of input events. Context.AddInputProvider links it to the context, which then
	/// calls it every tick and whenever focus moves or an item leaves the tree.
	/// </summary>
	public abstract class InputProvider {
		/// <summary>
		/// The linked context, or null when the provider is not added to one.
		/// </summary>
		protected Context Context { get; private set; }

		protected internal virtual void Link(Context context) {
			Context = context;
		}

		protected internal virtual void OnTick() {
		}

		protected internal virtual void OnFocusMoved(Item newFocus) {
		}

		/// <summary>
		/// The item has been detached from oldParent (null for a menu leaving the visible stack);
		/// providers drop any item they hold that is it or lies under it.
		/// </summary>
		protected internal virtual void OnItemRemoved(Item item, Item oldParent) {
		}
	}
}
