/*
 * Provides the common base for drawable UI items and the lookup that turns a script argument into
 * sprite-set content. A source value resolves either to a menu's own sprite set, which comes with
 * no handle, or to a named resource from the context's resource manager, which comes with an open
 * handle the caller must keep or close. Sprite, flip book and skeleton lookups share one generic
 * path: it resolves the set, then searches it by the raw bytes of a name. Rectangle, Image and
 * Image2 build on this with hit testing and Lua getter-setter methods, and some of those values
 * are mirrored into the object's width and height entries.
 */
using System;
using Cobalt.Data;
using Cobalt.Render;
using Henchmen.Lua;

namespace Cobalt.UI {
	public abstract class Drawable : Item {
		protected Drawable(Context context)
		: base(context) {
			// Every subclass is marked as drawable at construction.
			IsDrawable = true;
		}

		/// <summary>
		/// Drawable adds no script methods of its own, so its table is empty.
		/// </summary>
		internal static Table ConstructMethodTable() {
			var result = new Table();
			return result;
		}

		/// <summary>
		/// A sprite set paired with the resource handle that keeps it loaded. Handle is null when
		/// the set came from a menu.
		/// </summary>
		protected struct SpriteSetRef {
			public SpriteSet Value;
			public ResourceHandle Handle;

			/// <summary>
			/// Closes the handle without a check, so this must only be called when Handle is
			/// non-null; Image's sprite method checks this first.
			/// </summary>
			public void ReleaseReference() {
				Handle.Close();
				Handle = null;
				Value = null;
			}
		}

		/// <summary>
		/// An object found inside a sprite set, kept together with the reference to that set, so
		/// releasing the object also releases the set's handle.
		/// </summary>
		protected struct SprObjRef<T> {
			public T Value;
			public SpriteSetRef Source;

			public void ReleaseReference() {
				Value = default(T);
				Source.ReleaseReference();
			}
		}

		/// <summary>
		/// A Menu source yields its sprites with no handle; otherwise a non-nil string is looked up
		/// as a resource name. A nil value, a missing resource manager or an unknown name gives an
		/// empty ref with both fields null.
		/// </summary>
		protected static SpriteSetRef LocateSpriteSet(Drawable self, Value source) {
			var menu = source.As<Menu>();

			if (menu != null) {
				return new SpriteSetRef { Value = menu.sprites };
			} else {
				var resourceName = source.ToLString();

				if (resourceName.IsNotNil) {
					var resourceMgr = self.Context.ResourceManager;
					if (resourceMgr == null) return new SpriteSetRef();

					var resRef = resourceMgr.Find(resourceName);
					if (resRef == null) return new SpriteSetRef();

					// The handle is returned open along with the set, and whoever receives it
					// takes over closing it.
					var spriteSet = (SpriteSet)resRef.GetResource();
					return new SpriteSetRef { Handle = resRef, Value = spriteSet };
				} else {
					return new SpriteSetRef();
				}
			}
		}

		private static SprObjRef<T> LocateSpriteSetObject<T>(Drawable self,
		LString name, Value source, Func<SpriteSet, byte[], int, int, T> findFunc) {
			var sourceRef = LocateSpriteSet(self, source);
			// Without a set there is nothing to search and no handle to hand back.
			if (sourceRef.Value == null) return new SprObjRef<T>();

			byte[] nameBuf; int nameIdx; int nameLen;
			// The finder receives the name as its underlying byte range rather than as an LString.
			name.UnsafeGetDataBuffer(out nameBuf, out nameIdx, out nameLen);

			var spriteObj = findFunc(sourceRef.Value, nameBuf, nameIdx, nameLen);

			// Source is returned even when the object is not found, so the caller still holds an
			// open handle that it must keep or close.
			return new SprObjRef<T> { Source = sourceRef, Value = spriteObj };
		}

		protected static SprObjRef<Sprite> LocateSprite(Drawable self,
		LString name, Value source) {
			return LocateSpriteSetObject<Sprite>(self, name, source, loadSpriteFn);
		}

		protected static SprObjRef<Cobalt.Render.FlipBook> LocateFlipBook(Drawable self,
		LString name, Value source) {
			return LocateSpriteSetObject<Cobalt.Render.FlipBook>(self, name, source, loadFlipBookFn);
		}

		protected static SprObjRef<Skeleton2D> LocateSkelAnim(Drawable self,
		LString name, Value source) {
			return LocateSpriteSetObject<Skeleton2D>(self, name, source, loadSkelAnimFn);
		}

		/// <summary>
		/// Each finder is stored in a static field, so every lookup reuses one delegate instance.
		/// </summary>
		private static readonly Func<SpriteSet, byte[], int, int, Sprite> loadSpriteFn =
			(spriteSet, nameBuf, nameIdx, nameLen)
			=> spriteSet.FindSprite(nameBuf, nameIdx, nameLen);

		private static readonly Func<SpriteSet, byte[], int, int, Cobalt.Render.FlipBook> loadFlipBookFn =
			(spriteSet, nameBuf, nameIdx, nameLen)
			=> spriteSet.FindFlipBook(nameBuf, nameIdx, nameLen);

		private static readonly Func<SpriteSet, byte[], int, int, Skeleton2D> loadSkelAnimFn =
			(spriteSet, nameBuf, nameIdx, nameLen)
			=> spriteSet.FindSkeleton(nameBuf, nameIdx, nameLen);
	}

	public class Rectangle : Drawable {
		public Rectangle(Context context)
		: base(context) {
			Metatable = context.mtRectangle;
		}

		public BlendMode BlendMode { get; set; }
		public SizeF Size { get; set; }

		/// <summary>
		/// A hit uses a half-open box in local coordinates. With Size 10 by 5, (0, 0) and (9.9,
		/// 4.9) hit, but (10, 2) misses.
		/// </summary>
		protected internal override bool HitTest(PointF ptLocal, PointF ptScreen) {
			return ptLocal.X >= 0 && ptLocal.X < Size.Width &&
				   ptLocal.Y >= 0 && ptLocal.Y < Size.Height;
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();

			result.Add(ScriptHelpers.Name_Size, new UserCallback(Script_Size));
			result.Add(ScriptHelpers.Name_Bounds, new UserCallback(Script_Bounds));
			result.Add(ScriptHelpers.Name_Blend, new UserCallback(Script_BlendMode));

			return result;
		}

		private static int Script_Size(Thread l) {
			var self = (Rectangle)(Table)l[1];

			SizeF size;
			// Setting needs self, width and height; with fewer arguments the method reads the size
			// instead.
			if (l.StackTop >= 3) {
				size.Width = (float)l[2];
				size.Height = (float)l[3];
				self.Size = size;
				// Width and height are copied into the object's script-visible entries so Lua can
				// read them as fields.
				self[ScriptHelpers.Name_Width] = size.Width;
				self[ScriptHelpers.Name_Height] = size.Height;
			} else {
				size = self.Size;
			}

			return l.SetStack(size.Width, size.Height);
		}

		private static int Script_Bounds(Thread l) {
			var self = (Rectangle)(Table)l[1];

			Vec2 offset;
			SizeF size;
			// Setting needs all of x, y, width and height; the first two go to the item's Offset.
			if (l.StackTop >= 5) {
				offset.X = (float)l[2];
				offset.Y = (float)l[3];
				size.Width = (float)l[4];
				size.Height = (float)l[5];
				self.Offset = offset;
				self.Size = size;
				self[ScriptHelpers.Name_Width] = size.Width;
				self[ScriptHelpers.Name_Height] = size.Height;
			} else {
				offset = self.Offset;
				size = self.Size;
			}

			return l.SetStack(offset.X, offset.Y, size.Width, size.Height);
		}

		private static int Script_BlendMode(Thread l) {
			var self = (Rectangle)(Table)l[1];

			BlendMode blend;
			if (l.StackTop >= 2) {
				blend = (BlendMode)(int)l[2];
				self.BlendMode = blend;
			} else {
				blend = self.BlendMode;
			}

			return l.SetStack((int)blend);
		}
	}

	public class Image : Drawable {
		Sprite sprite;
		ResourceHandle spriteRes;

		public Image(Context context)
		: base(context) {
			Metatable = context.mtImage;
		}

		public BlendMode BlendMode { get; set; }

		public Sprite Sprite {
			get { return sprite; }
			set {
				// Assigning a sprite directly drops any held handle first, so the image stops
				// owning a sprite set.
				ReleaseSpriteRes();
				sprite = value;
			}
		}

		public void SetSprite(ResourceHandle spriteSetHandle, Sprite sprite) {
			// A handle equal to the one already held is kept open rather than closed.
			if (!ReferenceEquals(spriteRes, spriteSetHandle)) {
				ReleaseSpriteRes();
			}

			// A null sprite releases any remaining handle and clears the image.
			if (sprite == null) {
				ReleaseSpriteRes();
				this.sprite = null;
				return;
			}

			spriteRes = spriteSetHandle;
			this.sprite = sprite;
		}

		private void ReleaseSpriteRes() {
			if (spriteRes != null) {
				spriteRes.Close();
				spriteRes = null;
				sprite = null;
			}
		}

		protected internal override bool HitTest(PointF ptLocal, PointF ptScreen) {
			var sprite = Sprite;
			// An image without a sprite is never hit; otherwise the sprite's size bounds the
			// half-open hit box.
			if (sprite == null) return false;
			var size = sprite.Size;

			return ptLocal.X >= 0 && ptLocal.X < size.Width &&
				   ptLocal.Y >= 0 && ptLocal.Y < size.Height;
		}

		protected override void OnFinalRelease() {
			ReleaseSpriteRes();
			base.OnFinalRelease();
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();

			result.Add(ScriptHelpers.Name_Sprite, new UserCallback(Script_Sprite));
			result.Add(ScriptHelpers.Name_Blend, new UserCallback(Script_BlendMode));

			return result;
		}

		private static int Script_Sprite(Thread l) {
			var self = (Image)(Table)l[1];
			// Expects exactly self, sprite name and source.
			if (l.StackTop != 3) throw new ArgumentException("sprite expects three arguments");

			var sourceRef = LocateSprite(self, (LString)l[2], l[3]);
			// The image takes over the located handle. When no sprite is found the image does not
			// keep it, so it is closed here.
			self.SetSprite(sourceRef.Source.Handle, sourceRef.Value);
			if (sourceRef.Value == null && sourceRef.Source.Handle != null)
				sourceRef.ReleaseReference();

			// Width and height are updated only when a sprite is found, so a failed lookup leaves
			// the previous values in place.
			if (sourceRef.Value != null) {
				var size = sourceRef.Value.Size;
				self[ScriptHelpers.Name_Width] = size.Width;
				self[ScriptHelpers.Name_Height] = size.Height;
			}

			return 0;
		}

		private static int Script_BlendMode(Thread l) {
			var self = (Image)(Table)l[1];

			BlendMode blend;
			if (l.StackTop >= 2) {
				blend = (BlendMode)(int)l[2];
				self.BlendMode = blend;
			} else {
				blend = self.BlendMode;
			}

			return l.SetStack((int)blend);
		}
	}

	public class Image2 : Image {
		public Image2(Context context)
		: base(context) {
			Metatable = context.mtImage2;

			// Both the source rectangle and the draw size start out with negative width and
			// height.
			SourceRect = new Cobalt.Rectangle(0, 0, -1, -1);
			DrawSize = new SizeF(-1, -1);
		}

		public Cobalt.Rectangle SourceRect { get; set; }
		public SizeF DrawSize { get; set; }

		protected internal override bool HitTest(PointF ptLocal, PointF ptScreen) {
			var sprite = Sprite;
			if (sprite == null) return false;
			var size = sprite.Size;

			var drawSize = DrawSize;
			// A negative draw dimension falls back to the sprite's size. A 32 by 16 sprite with
			// DrawSize (-1, 8) gives a 32 by 8 hit box.
			if (drawSize.Width < 0) drawSize.Width = size.Width;
			if (drawSize.Height < 0) drawSize.Height = size.Height;

			return ptLocal.X >= 0 && ptLocal.X < drawSize.Width &&
				   ptLocal.Y >= 0 && ptLocal.Y < drawSize.Height;
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();

			result.Add(ScriptHelpers.Name_DrawSize, new UserCallback(Script_DrawSize));
			result.Add(ScriptHelpers.Name_SourceRect, new UserCallback(Script_SourceRect));

			return result;
		}

		private static int Script_DrawSize(Thread l) {
			var self = (Image2)(Table)l[1];

			SizeF size;
			if (l.StackTop >= 3) {
				size.Width = (float)l[2];
				size.Height = (float)l[3];
				self.DrawSize = size;
			} else {
				size = self.DrawSize;
			}

			return l.SetStack(size.Width, size.Height);
		}

		private static int Script_SourceRect(Thread l) {
			var self = (Image2)(Table)l[1];

			Cobalt.Rectangle rect;
			if (l.StackTop >= 5) {
				// The source rectangle is exchanged with Lua as integers.
				rect.X = (int)l[2];
				rect.Y = (int)l[3];
				rect.Width = (int)l[4];
				rect.Height = (int)l[5];
				self.SourceRect = rect;
			} else {
				rect = self.SourceRect;
			}

			return l.SetStack(rect.X, rect.Y, rect.Width, rect.Height);
		}
	}
}
