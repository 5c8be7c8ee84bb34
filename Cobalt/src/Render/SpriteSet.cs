/*
 * Groups sprites, flip books and skeletons loaded from one resource. Each group can be read by
 * position or found by name through its own Index. SpriteSetLoader leaves the flip book and
 * skeleton arrays null when a set has none, and leaves an index null when no names exist. The Find
 * methods then return null, and the Num properties report zero.
 */
using System;
using Cobalt.Data;
using Index = Cobalt.Data.Index;

namespace Cobalt.Render
{
	public class SpriteSet : Resource
	{
		internal Sprite[] sprites;
		internal FlipBook[] flipBooks;
		internal Skeleton2D[] skeletons;
		internal Index index;
		internal Index flipBookIndex;
		internal Index skeletonIndex;

		public int NumSprites
		{
			get { return sprites.Length; }
		}

		/// <summary>
		/// Plain array access, so an index outside 0 to NumSprites - 1 throws.
		/// </summary>
		public Sprite GetSprite(int index)
		{
			return sprites[index];
		}

		/// <summary>
		/// The name is resolved through the Index to a position in sprites. A null index or an
		/// unknown name gives null, not an exception.
		/// </summary>
		public Sprite FindSprite(string name)
		{
			if (index == null)
				return null;

			int idx;
			if (!index.TryGetValue(name, out idx))
				return null;
			return sprites[idx];
		}

		/// <summary>
		/// Looks up the name in the byte range name[index .. index + count - 1]. The index
		/// parameter hides the field, hence this.index.
		/// </summary>
		public Sprite FindSprite(byte[] name, int index, int count)
		{
			if (this.index == null)
				return null;

			int idx;
			if (!this.index.TryGetValue(name, index, count, out idx))
				return null;
			return sprites[idx];
		}

		public Sprite FindSprite(byte[] name)
		{
			if (index == null)
				return null;

			int idx;
			if (!index.TryGetValue(name, out idx))
				return null;
			return sprites[idx];
		}

		public int NumFlipBooks
		{
			// The array is null when the set has no flip books, so this reports 0 instead of
			// throwing.
			get { return flipBooks == null ? 0 : flipBooks.Length; }
		}

		/// <summary>
		/// Only valid when NumFlipBooks is above zero, because the array is otherwise null.
		/// </summary>
		public FlipBook GetFlipBook(int index)
		{
			return flipBooks[index];
		}

		public FlipBook FindFlipBook(string name)
		{
			if (flipBookIndex == null)
				return null;

			int idx;
			if (!flipBookIndex.TryGetValue(name, out idx))
				return null;
			return flipBooks[idx];
		}

		public FlipBook FindFlipBook(byte[] name, int index, int count)
		{
			if (flipBookIndex == null)
				return null;

			int idx;
			if (!flipBookIndex.TryGetValue(name, index, count, out idx))
				return null;
			return flipBooks[idx];
		}

		public FlipBook FindFlipBook(byte[] name)
		{
			if (flipBookIndex == null)
				return null;

			int idx;
			if (!flipBookIndex.TryGetValue(name, out idx))
				return null;
			return flipBooks[idx];
		}


		public int NumSkeletons
		{
			get { return skeletons == null ? 0 : skeletons.Length; }
		}

		/// <summary>
		/// Only valid when NumSkeletons is above zero, because the array is otherwise null.
		/// </summary>
		public Skeleton2D GetSkeleton(int index)
		{
			return skeletons[index];
		}

		public Skeleton2D FindSkeleton(string name)
		{
			if (skeletonIndex == null)
				return null;

			int idx;
			if (!skeletonIndex.TryGetValue(name, out idx))
				return null;
			return skeletons[idx];
		}

		public Skeleton2D FindSkeleton(byte[] name, int index, int count)
		{
			if (skeletonIndex == null)
				return null;

			int idx;
			if (!skeletonIndex.TryGetValue(name, index, count, out idx))
				return null;
			return skeletons[idx];
		}

		public Skeleton2D FindSkeleton(byte[] name)
		{
			if (skeletonIndex == null)
				return null;

			int idx;
			if (!skeletonIndex.TryGetValue(name, out idx))
				return null;
			return skeletons[idx];
		}
	}
}
