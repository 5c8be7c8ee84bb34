/*
 * Body keeps a list of capsules that grows by one with each Add and reports whether a point falls
 * inside any of them. Mob holds the physical state of one game object: position, velocity,
 * orientation, collision and pin bodies, collision masks, draw order and a debug color.
 * GetOrientationMatrix turns orientation and position into a 2D rotation-plus-translation matrix.
 * The constructor and Reset set the same mask and color defaults, and Reset also clears every
 * other field.
 */
using System;
using Cobalt;
using Henchmen.Lua;
using Sce.PlayStation.Core;

namespace PopBugs.Game {
    public class Body : Table {
        /// <summary>
        /// The link capsules which make up the physical body.
        /// </summary>
        public Capsule[] Parts;

        /// <summary>
        /// Parts starts null and is only created by Add, so Contains needs at least one Add first;
        /// the first capsule that holds the point ends the scan.
        /// </summary>
        public bool Contains(Vec2 p) {
            for (var i = 0; i < Parts.Length; ++i)
                if (Parts[i].Contains(p))
                    return true;
            return false;
        }

        public void Add(Capsule cap) {
            // The array grows by exactly one slot on each call, and the first call creates a
            // one-element array.
            Array.Resize(ref Parts, Parts != null ? Parts.Length + 1 : 1);
            Parts[Parts.Length - 1] = cap;
        }
    }

    public class Mob : Table {
        public Vec2 Position;
        public Vec2 Velocity;
        public float Orientation;
        public Body CollisionBody;
        public uint InclusiveCollisionMask;
        public uint ExclusiveCollisionMask;
        public Body PinBody;
        public int ZOrder;
        public Rgba DebugColor;

        /// <summary>
        /// Gets the orientation matrix of this mob.
        /// </summary>
        /// <param name="ret">The <see cref="Matrix3x3A"/> to store the result in.</param>
        public void GetOrientationMatrix(out Matrix3x3A ret) {
            // Sine lands in M21 and cosine in M11, giving rotation [cos -sin; sin cos] with the
            // position in the third column; at orientation 0 this is the identity rotation
            // translated to Position.
            MathHelper.FastSinCos(MathHelper.FastFixAngle(Orientation),
                out ret.M21, out ret.M11);
            ret.M12 = -ret.M21;
            ret.M22 = ret.M11;
            ret.M13 = Position.X;
            ret.M23 = Position.Y;
        }

        /// <summary>
        /// Gets the orientation matrix of this mob.
        /// </summary>
        public Matrix3x3A GetOrientationMatrix() {
            Matrix3x3A ret;
            GetOrientationMatrix(out ret);
            return ret;
        }

        public Mob() {
            // All inclusive mask bits start set, while the exclusive mask keeps its default of
            // zero.
            InclusiveCollisionMask = 0xFFFFFFFF;
            DebugColor = new Rgba(255, 255, 255, 255);
        }

        public void Reset() {
            Position = new Vec2();
            Velocity = new Vec2();
            Orientation = 0;
            CollisionBody = null;
            InclusiveCollisionMask = 0xFFFFFFFF;
            ExclusiveCollisionMask = 0;
            PinBody = null;
            ZOrder = 0;
            DebugColor = new Rgba(255, 255, 255, 255);
        }
    }
}
