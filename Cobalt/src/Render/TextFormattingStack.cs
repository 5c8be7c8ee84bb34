/*
 * Tracks the current text colour, with a stack for saving and restoring it. Push saves a copy of
 * the current entry, and Pop restores the latest copy.
 */
using Sce.PlayStation.Core;
using System.Collections.Generic;

namespace Cobalt.Render
{
	public class TextFormattingStack
	{
		private Stack<Entry> stk = new Stack<Entry>();
		private Entry cur;

		public Rgba Color { get { return cur.Color; } set { cur.Color = value; } }

		public void Push()
		{
			stk.Push(cur);
		}

		/// <summary>
		/// Stack.Pop throws InvalidOperationException if nothing was pushed.
		/// </summary>
		public void Pop()
		{
			cur = stk.Pop();
		}

		/// <summary>
		/// Drops the saved entries only; the current colour is kept.
		/// </summary>
		public void Clear()
		{
			stk.Clear();
		}

		public Rgba DefaultColor { get; set; }

		private struct Entry
		{
			public Rgba Color;
		}
	}
}
