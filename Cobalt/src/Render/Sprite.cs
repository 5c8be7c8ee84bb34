/*
 * Describes a drawable image as a texture sheet plus pairs of source and destination rectangles.
 * Pieces walks those pairs. Sprites built by SpriteSetLoader may also carry a mesh.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Cobalt.Render
{
	public class Sprite
	{
		internal Texture2D sheet;						// image source
		internal ushort width, height;					// dimensions of source and dest
		/// <summary>
		/// Even indexes hold source rectangles and the following odd index holds the matching
		/// destination, so the length is always even.
		/// </summary>
		internal RcU16[] rects;							// pairs of source / dest rects

		// Only creates sprites that are images.
		public Sprite(Texture2D image)
		{
			if (image == null)
				throw new ArgumentNullException("image");

			sheet = image;
			width = (ushort)image.Width;
			height = (ushort)image.Height;
			rects = new RcU16[]{ new RcU16 { X = 0, Y = 0, Width = width, Height = height },
			                     new RcU16 { X = 0, Y = 0, Width = width, Height = height } };
		}

		internal Sprite()
		{
		}

		public Texture2D Sheet { get { return sheet; } }

		public Size Size { get { return new Size(width, height); } }

		public SpriteVert[] MeshVerts { get; internal set; }	// non-null only if composited
		public ushort[] MeshIndices { get; internal set; }		// non-null only if composited

		public SpriteRectIterator Pieces { get { return new SpriteRectIterator(this); } }

		/// <summary>
		/// A struct iterator over rect pairs that steps two entries at a time. Starting at -2 means
		/// the first MoveNext lands on pair 0. With 4 rects, MoveNext gives index 0 (true), then 2
		/// (true), then 4 (false).
		/// </summary>
		public struct SpriteRectIterator : IEnumerable<RectanglePair>, IEnumerator<RectanglePair>
		{
			private RcU16[] rects;
			private int index;

			internal SpriteRectIterator(Sprite sprite)
			{
				rects = sprite.rects;
				index = -2;
			}

			public RectanglePair Current
			{
				get
				{
					// Widens the stored ushort pair at index and index + 1 into Rectangle values.
					RcU16 src = rects[index], dst = rects[index + 1];
					return new RectanglePair
					{
						Source = { X = src.X, Y = src.Y, Width = src.Width, Height = src.Height },
						Dest = { X = dst.X, Y = dst.Y, Width = dst.Width, Height = dst.Height },
					};
				}
			}

			public void Dispose()
			{
			}

			object IEnumerator.Current
			{
				get { return this.Current; }
			}

			public bool MoveNext()
			{
				index += 2;
				return index < rects.Length;
			}

			public void Reset()
			{
				index = -2;
			}

			/// <summary>
			/// Returns a copy of this struct, so each foreach over Pieces starts from its own
			/// position.
			/// </summary>
			public SpriteRectIterator GetEnumerator()
			{
				return this;
			}

			IEnumerator<RectanglePair> IEnumerable<RectanglePair>.GetEnumerator()
			{
				return this;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return this;
			}
		}

		public struct RectanglePair
		{
			public Rectangle Source;
			public Rectangle Dest;
		}
	}
}
