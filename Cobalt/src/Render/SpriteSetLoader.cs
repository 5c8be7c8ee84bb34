/*
 * Builds a SpriteSet in two steps. ConstructResource allocates arrays sized from the header.
 * LoadResource reads the stream in a fixed order: the sprite index and sprite headers, all
 * rectangles, flip book headers and frames, skeleton references, and finally the optional mesh
 * data. Flip book frames point into the sprites array, so sprites must be read before them.
 */
using System;
using Cobalt.Data;
using Index = Cobalt.Data.Index;

namespace Cobalt.Render
{
	public class SpriteSetLoader : ResourceLoader
	{
		public override Resource ConstructResource(ResourceInfo info)
		{
			// Counts are int32 values spaced 8 bytes apart in the header.
			int numSprites = info.Header.GetInt32(0 * 8);
			int numFlipBooks = info.Header.GetInt32(1 * 8);
			int numSkeletons = info.Header.GetInt32(2 * 8);

			SpriteSet spriteSet = new SpriteSet();
			spriteSet.sprites = new Sprite[numSprites];
			// Leaving these arrays null when a count is zero signals "none"; LoadResource and
			// SpriteSet both check for null.
			if (numFlipBooks != 0)
				spriteSet.flipBooks = new FlipBook[numFlipBooks];
			if (numSkeletons != 0)
				spriteSet.skeletons = new Skeleton2D[numSkeletons];
			return spriteSet;
		}

		public override void LoadResource(Resource res, PackLoader.ResourceStream data)
		{
			SpriteSet spriteSet = (SpriteSet)res;

			// Only numFlipBooks and numSkeletonBones are used below, to decide whether mesh data
			// follows.
			int numSprites = data.ResourceHeader.GetInt32(0x04);
			int numFlipBookFrames = data.ResourceHeader.GetInt32(0x0c);
			int numFlipBooks = data.ResourceHeader.GetInt32(0x14);
			int numSkeletonBones = data.ResourceHeader.GetInt32(0x18);

			// Load references and sprite headers.
			spriteSet.index = (Index)data.ReadReference();
			Sprite[] sprites = spriteSet.sprites;
			for (int i = 0; i != sprites.Length; i++)
			{
				// Each header holds the sheet reference, the rectangle-pair count, the width and
				// the height. The rectangles come later, after every header.
				var sprite = new Sprite();
				sprite.sheet = (Texture2D)data.ReadReference();
				int rectCount = data.ReadUInt16();
				// The stream stores a count of pairs, so 3 pairs give 6 rects.
				sprite.rects = new RcU16[rectCount * 2];
				sprite.width = data.ReadUInt16();
				sprite.height = data.ReadUInt16();
				sprites[i] = sprite;
			}

			// Load sprite rects.
			for (int i = 0; i != sprites.Length; i++)
			{
				Sprite sprite = sprites[i];
				RcU16[] rects = sprite.rects;
				for (int j = 0; j != rects.Length; j++)
				{
					rects[j].X = data.ReadUInt16();
					rects[j].Y = data.ReadUInt16();
					rects[j].Width = data.ReadUInt16();
					rects[j].Height = data.ReadUInt16();
				}
			}

			// Load flip book headers.
			FlipBook[] flipBooks = spriteSet.flipBooks;
			if (flipBooks != null)
			{
				spriteSet.flipBookIndex = (Index)data.ReadReference();
				for (int i = 0; i != flipBooks.Length; i++)
				{
					var flipBook = new FlipBook();
					// The stream stores microseconds and a TimeSpan tick is 100 ns, so 33333 µs
					// becomes 333330 ticks, about 33.3 ms.
					long durationMicros = data.ReadInt64();
					flipBook.frameDuration = new TimeSpan(durationMicros * 10);
					int numFrames = data.ReadUInt16();
					flipBook.frames = new Sprite[numFrames];
					flipBooks[i] = flipBook;
				}

				// Load flip book frames.
				for (int i = 0; i != flipBooks.Length; i++)
				{
					FlipBook flipBook = flipBooks[i];
					Sprite[] frames = flipBook.frames;
					for (int j = 0; j != frames.Length; j++)
					{
						// Each frame is stored as a position in the sprites array loaded above.
						int frameIndex = data.ReadInt32();
						frames[j] = sprites[frameIndex];
					}
				}
			}

			// Load skeleton bones.
			Skeleton2D[] skeletons = spriteSet.skeletons;
			if (skeletons != null)
			{
				spriteSet.skeletonIndex = (Index)data.ReadReference();
				for (int i = 0; i != skeletons.Length; i++)
					skeletons[i] = (Skeleton2D)data.ReadReference();
			}

			// Load composited sprites.
			if (numFlipBooks != 0 && numSkeletonBones != 0)
			{
				// All per-sprite counts come first. Then all vertex blocks follow, then all index
				// blocks, each in sprite order.
				ushort[] vertexCounts = new ushort[sprites.Length];
				ushort[] indexCounts = new ushort[sprites.Length];
				for (int i = 0; i != sprites.Length; i++)
				{
					vertexCounts[i] = data.ReadUInt16();
					indexCounts[i] = data.ReadUInt16();
				}

				for (int i = 0; i != sprites.Length; i++)
				{
					Sprite sprite = sprites[i];
					int count = vertexCounts[i];
					// Sprites with a zero count keep null MeshVerts and MeshIndices.
					if (count != 0)
					{
						SpriteVert[] verts = new SpriteVert[count];
						for (int j = 0; j != verts.Length; j++)
						{
							verts[j].X = data.ReadUInt16();
							verts[j].Y = data.ReadUInt16();
							verts[j].U = data.ReadUInt16();
							verts[j].V = data.ReadUInt16();
						}
						sprite.MeshVerts = verts;
					}
				}

				for (int i = 0; i != sprites.Length; i++)
				{
					Sprite sprite = sprites[i];
					int count = indexCounts[i];
					if (count != 0)
					{
						ushort[] indices = new ushort[count];
						data.Read(indices, 0, indices.Length);
						sprite.MeshIndices = indices;
					}
				}
			}
		}
	}
}
