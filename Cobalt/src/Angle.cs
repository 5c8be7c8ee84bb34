/*
 * Wraps a single radian value so that angles built from degrees or radians share one unit. All
 * arithmetic, comparison and hashing work directly on that stored float, and degrees are computed
 * only when AsDegrees is read.
 */
using System;

namespace Cobalt
{
    [Serializable]
    public struct Angle
    {
        /// <summary>
        /// Private, so callers must choose a unit through FromRadians or FromDegrees. The default
        /// struct value is zero radians, the same as Zero.
        /// </summary>
        private Angle(float rads)
        {
            this.rads = rads;
        }

        /// <summary>
        /// Creates an angle from radians.
        /// </summary>
        /// <param name="rads">Angle, in radians.</param>
        /// <returns>An Angle of the given measurement.</returns>
        public static Angle FromRadians(float rads)
        {
            return new Angle(rads);
        }
        
        /// <summary>
        /// Constructs an Angle from a degrees measurement.
        /// </summary>
        /// <param name="degs">Angle, in degrees.</param>
        /// <returns>An Angle of the given measurement.</returns>
        public static Angle FromDegrees(float degs)
        {
            // Converts by pi/180 before storing, so FromDegrees(180) holds 3.1415927 and
            // FromDegrees(90) holds about 1.5708.
            return new Angle(degs * 3.1415927f / 180f);
        }
        
        /// <summary>
        /// Get this angle as a radians measurement.
        /// </summary>
        public float AsRadians
        {
            get { return rads; }
        }

        /// <summary>
        /// Get this angle as a degrees measurement.
        /// </summary>
        public float AsDegrees
        {
            // Reverses the conversion on every read, so because of float rounding a round trip
            // such as FromDegrees(33).AsDegrees may differ in the last digits.
            get { return rads *  180f / 3.1415927f; }
        }
        
        public static Angle operator -(Angle a)
        {
            return new Angle(-a.rads);
        }
        
        public static Angle operator +(Angle a, Angle b)
        {
            // No wrapping is applied, so adding PiRadians to itself gives 2π, which is not equal
            // to Zero.
            return new Angle(a.rads + b.rads);
        }
        
        public static Angle operator -(Angle a, Angle b)
        {
            return new Angle(a.rads - b.rads);
        }
        
        public static Angle operator *(Angle a, float s)
        {
            return new Angle(a.rads * s);
        }

        public static Angle operator /(Angle a, float s)
        {
            return new Angle(a.rads / s);
        }
        
        public static bool operator ==(Angle a, Angle b)
        {
            // Uses exact float comparison with no tolerance, so angles that differ only by
            // rounding or by a full turn are unequal.
            return a.rads == b.rads;
        }
        
        public static bool operator !=(Angle a, Angle b)
        {
            return a.rads != b.rads;
        }
        
        public static bool operator >(Angle a, Angle b)
        {
            return a.rads > b.rads;
        }

        public static bool operator >=(Angle a, Angle b)
        {
            return a.rads >= b.rads;
        }

        public static bool operator <(Angle a, Angle b)
        {
            return a.rads < b.rads;
        }

        public static bool operator <=(Angle a, Angle b)
        {
            return a.rads <= b.rads;
        }

        public bool Equals(Angle a)
        {
            return rads == a.rads;
        }
        
        public override bool Equals(object obj)
        {
            return (obj is Angle) && Equals((Angle) obj);
        }
        
        public override int GetHashCode()
        {
            return rads.GetHashCode();
        }


        public static readonly Angle Zero = new Angle(0f);
        public static readonly Angle PiRadians = new Angle(3.1415927f);
        
        private float rads;
    }
} 
