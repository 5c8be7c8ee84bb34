/*
 * Defines the abstract base for scriptable UI elements. It holds a parent link, an owning context,
 * a packed visibility/hit-test/drawable/children flag byte, a tint and a lazily allocated
 * transform, and it turns that transform into an affine matrix for subclasses. Parent links are
 * set only through AdoptChild and ReleaseChild, which also move a reference on the child. The
 * reference count reaching zero notifies the context and marks the item dead. A static method
 * table exposes most members to Lua scripts as getter/setter functions that take the item as their
 * first stack argument.
 */
using System;
using Henchmen.Lua;
using Sce.PlayStation.Core;
using Vector2 = Sce.PlayStation.Core.Vector2;
using Vector3 = Sce.PlayStation.Core.Vector3;
using Vector4 = Sce.PlayStation.Core.Vector4;


namespace Cobalt.UI
{
    public abstract class Item : Table
    {
        /// <summary>
        /// Bit masks into the flags byte; a new item has only IsVisible set, so it starts visible
        /// but not hit tested, drawable or marked as having children.
        /// </summary>
        private const byte Flag_IsVisible = 1 << 0;
        private const byte Flag_IsHitTested = 1 << 1;
        private const byte Flag_HasChildren = 1 << 2;
        private const byte Flag_IsDrawable = 1 << 3;
        
        /// <summary>
        /// Set and cleared only by AdoptChild and ReleaseChild on the parent, so an item cannot be
        /// adopted twice without being released first.
        /// </summary>
        private Item parent;
        private Context context;

        /// <summary>
        /// Three states: the shared Identity sentinel means no transform and offset is ignored;
        /// null means translation only by offset; any other instance is private to this item and
        /// carries scale, rotation and center. Setters must replace the sentinel before writing,
        /// since every item shares it.
        /// </summary>
        private TransformInfo transform = TransformInfo.Identity;
        private Vec2 offset = Vec2.Zero;
        private Rgba tint = new Rgba(0xff, 0xff, 0xff, 0xff);
        private byte flags = Flag_IsVisible;

        /// <summary>
        /// Counts references held by parents and scripts; -1 marks an item whose last reference was
        /// released, which is what IsAlive tests.
        /// </summary>
        private sbyte refCount = 0;


        protected Item(Context context)
        {
            if (context == null)
                throw new ArgumentNullException("context");

            this.context = context;
            Metatable = context.mtItem;
        }



        public Context Context { get { return context; } }


        public Item Parent { get { return parent; } }
        /// <summary>
        /// Walks up the parent chain from this item's parent, so only strict ancestors match; null
        /// or the item itself returns false.
        /// </summary>
        public bool IsChildOf(Item other)
        {
            if (other == null || this == other)
                return false;

            for (Item e = parent; e != null; e = e.parent) {
                if (e == other)
                    return true;
            }
            return false;
        }
        public bool IsOrIsChildOf(Item other)
        {
            return (this == other) || IsChildOf(other);
        }

        /// <summary>
        /// Inside a Group the move is delegated to the group; otherwise only a Menu is reordered,
        /// moving to the last index of the context's visible menus, which is treated as the top.
        /// Any other parentless item is left unchanged.
        /// </summary>
        public void BringToTop()
        {
            var group = parent as Group;
            if (group != null) {
                group.MoveChildToTop(this);
            }
            else if (this is Menu) {
                context.MoveVisibleMenu((Menu)this, context.VisibleMenuCount - 1);
            }
        }
        /// <summary>
        /// Mirrors BringToTop, using index 0 of the visible menus as the bottom.
        /// </summary>
        public void SendToBottom()
        {
            var group = parent as Group;
            if (group != null) {
                group.MoveChildToBottom(this);
            }
            else if (this is Menu) {
                context.MoveVisibleMenu((Menu)this, 0);
            }
        }


        public Vec2 Offset
        {
            // With the Identity sentinel any stored offset is stale, so zero is reported instead.
            get { return transform == TransformInfo.Identity ? Vec2.Zero : offset; }
            set
            {
                // A zero offset on an offset-only item drops back to the Identity sentinel so
                // GetTransform can skip the matrix; a nonzero offset on Identity switches to the
                // null (translation only) state rather than writing into the shared sentinel.
                if (value == Vec2.Zero) {
                    if (transform == null) {
                        transform = TransformInfo.Identity;
                        return;
                    }
                    if (transform == TransformInfo.Identity)
                        return;
                }
                else if (transform == TransformInfo.Identity)
                    transform = null;

                offset = value;
            }
        }
        public Vec2 Scale
        {
            // The null and Identity states both have unit scale; Identity is a non-null instance
            // with Scale (1,1), so it is read directly.
            get { return transform != null ? transform.Scale : new Vec2(1.0f); }
            set
            {
                // A non-unit scale needs a private TransformInfo. Leaving Identity first clears
                // the stale offset, and from the null state the current offset is kept and only
                // scale is added.
                if (value.X != 1.0f || value.Y != 1.0f) {
                    if (transform == TransformInfo.Identity) {
                        offset = Vec2.Zero;
                        transform = null;
                    }

                    if (transform == null)
                        transform = new TransformInfo { Scale = value };
                    else
                        transform.Scale = value;
                }
                else {
                    // Unit scale with no private transform needs no storage; with one, the value
                    // is written so an earlier scale is undone.
                    if (transform == null || transform == TransformInfo.Identity)
                        return;

                    transform.Scale = value;
                }
            }
        }
        public Angle Rotation
        {
            get { return transform != null ? transform.Rotation : Angle.Zero; }
            set
            {
                // Same pattern as Scale: a nonzero angle forces a private TransformInfo with unit
                // scale, and a zero angle is stored only when one already exists.
                if (value != Angle.Zero) {
                    if (transform == TransformInfo.Identity) {
                        offset = Vec2.Zero;
                        transform = null;
                    }

                    if (transform == null)
                        transform = new TransformInfo { Scale = new Vec2(1.0f, 1.0f), Rotation = value };
                    else
                        transform.Rotation = value;
                }
                else {
                    if (transform == null || transform == TransformInfo.Identity)
                        return;

                    transform.Rotation = value;
                }
            }
        }
        public Vec2 CenterOfRotation
        {
            get { return transform != null ? transform.CenterOfRotation : Vec2.Zero; }
            set
            {
                // The center only has an effect in GetTransform when rotation is nonzero, but a
                // nonzero center still allocates a private TransformInfo.
                if (value.X != 0.0f || value.Y != 0.0f) {
                    if (transform == TransformInfo.Identity) {
                        offset = Vec2.Zero;
                        transform = null;
                    }

                    if (transform == null)
                        transform = new TransformInfo { Scale = new Vec2(1.0f, 1.0f), CenterOfRotation = value };
                    else
                        transform.CenterOfRotation = value;
                }
                else {
                    if (transform == null || transform == TransformInfo.Identity)
                        return;

                    transform.CenterOfRotation = value;
                }
            }
        }

        /// <summary>
        /// Discards offset as well as scale, rotation and center, because the Offset getter ignores
        /// offset while the sentinel is set.
        /// </summary>
        public void ResetTransform()
        {
            transform = TransformInfo.Identity;
        }



        public Rgba Tint
        {
            get { return tint; }
            set { tint = value; }
        }

        public bool IsVisible
        {
            get { return (flags & Flag_IsVisible) != 0; }
            // Clears or sets only the visibility bit and leaves the other flags untouched.
            set { flags = (byte)(value ? (flags | Flag_IsVisible) : (flags & ~Flag_IsVisible)); }
        }
        public bool IsHitTested
        {
            get { return (flags & Flag_IsHitTested) != 0; }
            set { flags = (byte)(value ? (flags | Flag_IsHitTested) : (flags & ~Flag_IsHitTested)); }
        }

        public bool HasFocus { get { return context != null && context.FocusedItem == this; } }
        public bool ContainsFocus
        {
            get {
                if (context == null) return false;
                // Walks from the focused item up through its parents, so this is true when this
                // item or any of its descendants holds focus.
                for (Item f = context.FocusedItem; f != null; f = f.parent) {
                    if (f == this) return true;
                }
                return false;
            }
        }

        
        public bool IsAlive { get { return refCount != -1; } }

        public void AddRef()
        {
            ++refCount;
        }
        public void Release()
        {
            // Only the release that brings the count to exactly zero tears down: the context is
            // notified while the item still counts as alive, then it is marked -1, and
            // OnFinalRelease runs last.
            if (--refCount == 0) {
                if (context != null)
                    context.OnItemDestroyed(this);
                refCount = -1;

                OnFinalRelease();
            }
        }

        protected virtual void OnFinalRelease()
        {
        }


        


        /// <summary>
        /// Returns false only for the Identity sentinel, so callers can skip the multiply; the null
        /// state yields a pure translation by offset. M13 and M23 always hold the offset.
        /// </summary>
        internal protected bool GetTransform(out Matrix3x3A matrix)
        {
            if (transform == null) {
                matrix.M11 = 1.0f;
                matrix.M21 = 0.0f;
                matrix.M12 = 0.0f;
                matrix.M22 = 1.0f;
                matrix.M13 = offset.X;
                matrix.M23 = offset.Y;
                return true;
            }
            else if (transform == TransformInfo.Identity) {
                matrix = Matrix3x3A.Identity;
                return false;
            }

            if (transform.Rotation == Angle.Zero) {
                matrix.M11 = transform.Scale.X;
                matrix.M21 = 0.0f;
                matrix.M12 = 0.0f;
                matrix.M22 = transform.Scale.Y;
                matrix.M13 = offset.X;
                matrix.M23 = offset.Y;
            }
            else {
                float sin, cos;
                // The angle is negated before the sine and cosine are taken, so the sign of the
                // stored Rotation is reversed in the matrix.
                MathHelper.SinCos(-transform.Rotation, out sin, out cos);

                var scale = transform.Scale;

                matrix.M11 = cos * scale.X;
                matrix.M21 = sin * scale.X;
                matrix.M12 = -sin * scale.Y;
                matrix.M22 = cos * scale.Y;
                matrix.M13 = offset.X;
                matrix.M23 = offset.Y;

                var rot = transform.CenterOfRotation;
                // Adds the translation that keeps the center fixed under the rotation. For
                // example, with unit scale, center (10,0), zero offset and Rotation 90°,
                // sin(-90°)=-1 and cos=0, so M13=10 and M23=10, which maps (10,0) back to (10,0).
                if (rot != Vec2.Zero) {
                    matrix.M13 += -rot.X * cos + rot.Y * sin + rot.X;
                    matrix.M23 += -rot.X * sin - rot.Y * cos + rot.Y;
                }
            }

            return true;
        }

        

        internal protected bool IsDrawable { get { return (flags & Flag_IsDrawable) != 0; } set { flags = (byte)(value ? (flags | Flag_IsDrawable) : (flags & ~Flag_IsDrawable)); } }
        internal protected bool HasChildren { get { return (flags & Flag_HasChildren) != 0; } set { flags = (byte)(value ? (flags | Flag_HasChildren) : (flags & ~Flag_HasChildren)); } }

        /// <summary>
        /// The parent link is set between OnParentChanging and OnParentChanged so each hook sees
        /// the old and the new parent. The child is then given a reference that the parent owns
        /// until ReleaseChild.
        /// </summary>
        protected void AdoptChild(Item item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (item.parent != null)
                throw new InvalidOperandException("Attempting to add an item which already has a parent to another element.");
            
            item.OnParentChanging();
            item.parent = this;
            item.OnParentChanged();
            item.AddRef();
        }
        /// <summary>
        /// The link is cleared before the context hears of the removal. Release comes last so the
        /// item is still alive through the hooks and the notification; if the parent held the last
        /// reference, the item is destroyed here.
        /// </summary>
        protected void ReleaseChild(Item item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (item.parent != this)
                throw new InvalidOperandException("Attempting to detach an item that isn't attached to this element.");

            item.OnParentChanging();
            item.parent = null;
            item.OnParentChanged();

            if (context != null)
                context.OnItemRemoved(item, this);

            item.Release();
        }

        protected virtual void OnParentChanging()
        {
        }
        protected virtual void OnParentChanged()
        {
        }

        /// <summary>
        /// Base items have no children; containers override this to enumerate by index in the given
        /// stacking order.
        /// </summary>
        internal protected virtual Item GetChild(int index, StackOrder order)
        {
            return null;
        }
        internal protected virtual bool HitTest(PointF ptLocal, PointF ptScreen)
        {
            return false;
        }




        internal protected virtual void OnGotFocus() // Note: Only one thing at a time has focus
        {
            RunCallback(ScriptHelpers.Name_OnGotFocus);
        }
        internal protected virtual void OnLostFocus()
        {
            RunCallback(ScriptHelpers.Name_OnLostFocus);
        }


        internal protected virtual void PreviewEvent(InputEvent ev)
        {}

        internal protected virtual void HandleEvent(InputEvent ev)
        {}


        protected Thread ScriptThread { get { return context.scriptThread; } }

        /// <summary>
        /// Looks up the named field on this item's table through the given Lua thread, defaulting
        /// to the context's script thread.
        /// </summary>
        protected Callable GetCallback(LString name, Thread l = null)
        {
            l = l ?? context.scriptThread;
            return l.GetTable(this, name).ToCallable();
        }

        /// <summary>
        /// Arguments must already be on the stack. The item is inserted beneath them as the first
        /// argument, so numArgs=2 turns [..., a, b] into [..., self, a, b] and calls with 3. With a
        /// nil callback the pushed arguments are popped so the stack stays balanced.
        /// </summary>
        protected bool RunCallback(Callable call, int numArgs = 0, int numResults = 0 , Thread l = null)
        {
            l = l ?? context.scriptThread;

            if (call.IsNil)
            {
                if (numArgs != 0) l.Pop(numArgs);
                return false;
            }

            if (numArgs != 0)
                l.Insert(-numArgs, this);
            else
                l.Push(this);

            l.Call(call, numArgs + 1, numResults);
            return true;
        }

        protected bool RunCallback(LString name, int numArgs = 0, int numResults = 0, Thread l = null)
        {
            l = l ?? context.scriptThread;
            var call = GetCallback(name, l);
            return RunCallback(call, numArgs, numResults, l);
        }



        /// <summary>
        /// Each entry maps a script name to a static wrapper. Every wrapper reads the item from
        /// stack slot 1 and returns the number of values it pushed.
        /// </summary>
        internal static Table ConstructMethodTable()
        {
            Table mt = new Table();
            mt.Add(ScriptHelpers.Name_IsAlive, new UserCallback(Script_IsAlive));
            mt.Add(ScriptHelpers.Name_Parent, new UserCallback(Script_Parent));
            mt.Add(ScriptHelpers.Name_IsChildOf, new UserCallback(Script_IsChildOf));
            mt.Add(ScriptHelpers.Name_Visible, new UserCallback(Script_Visible));
            mt.Add(ScriptHelpers.Name_HitTested, new UserCallback(Script_HitTested));
            mt.Add(ScriptHelpers.Name_BringToTop, new UserCallback(Script_BringToTop));
            mt.Add(ScriptHelpers.Name_SendToBottom, new UserCallback(Script_SendToBottom));
            mt.Add(ScriptHelpers.Name_Offset, new UserCallback(Script_Offset));
            mt.Add(ScriptHelpers.Name_Scale, new UserCallback(Script_Scale));
            mt.Add(ScriptHelpers.Name_Rotation, new UserCallback(Script_Rotation));
            mt.Add(ScriptHelpers.Name_CenterOfRotation, new UserCallback(Script_CenterOfRotation));
            mt.Add(ScriptHelpers.Name_ResetTransform, new UserCallback(Script_ResetTransform));
            mt.Add(ScriptHelpers.Name_Tint, new UserCallback(Script_Tint));
            mt.Add(ScriptHelpers.Name_Alpha, new UserCallback(Script_Alpha));
            mt.Add(ScriptHelpers.Name_HasFocus, new UserCallback(Script_HasFocus));
            mt.Add(ScriptHelpers.Name_ContainsFocus, new UserCallback(Script_ContainsFocus));
            mt.Add(ScriptHelpers.Name_AddRef, new UserCallback(Script_AddRef));
            mt.Add(ScriptHelpers.Name_Release, new UserCallback(Script_Release));
            return mt;
        }

        #region Script Methods
        private static int Script_IsAlive(Thread l)
        {
            Item self = (Item)l[1];
            return l.SetStack(self.IsAlive);
        }
        private static int Script_Parent(Thread l)
        {
            Item self = (Item)l[1];
            return l.SetStack(self.parent);
        }
        private static int Script_IsChildOf(Thread l)
        {
            Item self = (Item)l[1];
            return l.SetStack(self.IsChildOf(l[2].As<Item>()));
        }
        private static int Script_BringToTop(Thread l)
        {
            Item self = (Item)l[1];
            self.BringToTop();
            return 0;
        }
        private static int Script_SendToBottom(Thread l)
        {
            Item self = (Item)l[1];
            self.SendToBottom();
            return 0;
        }
        /// <summary>
        /// Slots 2 and 3 are needed to set the offset. With only an x value the call acts as a
        /// getter. The setter also returns the values it just set.
        /// </summary>
        private static int Script_Offset(Thread l)
        {
            Item self = (Item)l[1];
            Vec2 offset;

            if (l.StackTop >= 3)
            {
                offset.X = l[2];
                offset.Y = l[3];
                self.Offset = offset;
            }
            else offset = self.Offset;

            return l.SetStack(offset.X, offset.Y);
        }
        private static int Script_Scale(Thread l)
        {
            Item self = (Item)l[1];
            Vec2 scale;

            if (l.StackTop >= 3)
            {
                scale.X = l[2];
                scale.Y = l[3];
                self.Scale = scale;
            }
            else scale = self.Scale;

            return l.SetStack(scale.X, scale.Y);
        }
        private static int Script_Rotation(Thread l)
        {
            Item self = (Item)l[1];
            Angle rot;

            // Rotation crosses the script boundary in degrees and is converted to and from Angle.
            if (l.StackTop >= 2)
            {
                rot = Angle.FromDegrees(l[2]);
                self.Rotation = rot;
            }
            else rot = self.Rotation;

            return l.SetStack(rot.AsDegrees);
        }
        private static int Script_CenterOfRotation(Thread l)
        {
            Item self = (Item)l[1];
            Vec2 rot;

            if (l.StackTop >= 3)
            {
                rot.X = l[2];
                rot.Y = l[3];
                self.CenterOfRotation = rot;
            }
            else rot = self.CenterOfRotation;

            return l.SetStack(rot.X, rot.Y);
        }
        private static int Script_ResetTransform(Thread l)
        {
            Item self = (Item)l[1];
            self.ResetTransform();
            return 0;
        }
        private static int Script_Tint(Thread l)
        {
            Item self = (Item)l[1];
            Rgba tint;

            // Five arguments are RGBA components and four are RGB with alpha 1.0, both passed as
            // floats to the Rgba constructor. A single argument is a packed 0xRRGGBBAA integer:
            // 0xFF8000C0 gives R=255, G=128, B=0, A=192. Any other count only reads.
            if (l.StackTop >= 5)
            {
                Vector4 t;
                t.X = l[2];
                t.Y = l[3];
                t.Z = l[4];
                t.W = l[5];
                tint = new Rgba(t);
                self.Tint = tint;
            }
            else if (l.StackTop == 4)
            {
                Vector4 t;
                t.X = l[2];
                t.Y = l[3];
                t.Z = l[4];
                t.W = 1.0f;
                tint = new Rgba(t);
                self.Tint = tint;
            }
            else if (l.StackTop == 2)
            {
                uint t = l[2];
                tint.R = (byte)(t >> 24);
                tint.G = (byte)(t >> 16);
                tint.B = (byte)(t >> 8);
                tint.A = (byte)(t);
                self.Tint = tint;
            }
            else tint = self.Tint;

            // The tint is always returned in the same packed RRGGBBAA form that the
            // single-argument setter accepts.
            uint packedTint = ((uint)tint.R << 24) | ((uint)tint.G << 16) | ((uint)tint.B << 8) | ((uint)tint.A);
            return l.SetStack(packedTint);
        }
        private static int Script_Alpha(Thread l)
        {
            Item self = (Item)l[1];
            Rgba tint = self.Tint;

            if (l.StackTop >= 2)
            {
                // Only the alpha byte changes and the RGB channels are kept. The result is A/255,
                // so a stored 255 reads back as 1.0.
                tint.A = MathHelper.PackU8(l[2]);
                self.Tint = tint;
            }
            return l.SetStack(tint.A / 255.0f);
        }

        private static int Script_Visible(Thread l)
        {
            Item self = (Item)l[1];
            bool visible;

            if (l.StackTop >= 2) {
                visible = l[2].ToBool();
                self.IsVisible = visible;
            }
            else {
                visible = self.IsVisible;
            }

            return l.SetStack(visible);
        }
        private static int Script_HitTested(Thread l)
        {
            Item self = (Item)l[1];
            bool active;

            if (l.StackTop >= 2) {
                active = l[2].ToBool();
                self.IsHitTested = active;
            }
            else {
                active = self.IsHitTested;
            }

            return l.SetStack(active);
        }
        private static int Script_HasFocus(Thread l)
        {
            Item self = (Item)l[1];
            return l.SetStack(self.HasFocus);
        }
        private static int Script_ContainsFocus(Thread l)
        {
            Item self = (Item)l[1];
            return l.SetStack(self.ContainsFocus);
        }
        private static int Script_AddRef(Thread l)
        {
            Item self = (Item)l[1];
            self.AddRef();
            return 0;
        }
        /// <summary>
        /// Can drop the count to zero and destroy the item, after which IsAlive reports false.
        /// </summary>
        private static int Script_Release(Thread l)
        {
            Item self = (Item)l[1];
            self.Release();
            return 0;
        }
        #endregion


        // This is its own class to allow future optimizations.
        internal class TransformInfo
        {
            /// <summary>
            /// Shared by every item as the no-transform sentinel. Code must never write its fields,
            /// because the change would reach all items that hold it.
            /// </summary>
            public static readonly TransformInfo Identity = new TransformInfo() {
                Scale = new Vec2(1.0f, 1.0f)
            };
            
            public Vec2 Scale;
            /// <summary>
            /// Used only when Rotation is nonzero. It is the point, in the item's local space, that
            /// the rotation pivots around.
            /// </summary>
            public Vec2 CenterOfRotation;
            public Angle Rotation;

            public bool IsIdentity { get { return Scale.X == 1.0f && Scale.Y == 1.0f && Rotation == Angle.Zero; } }
        }
    }
}
