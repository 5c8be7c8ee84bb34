using System;

namespace Cobalt.Base
{
    public struct TimingAverage
    {
        private TimeSpan[] v;
        /// <summary>
        /// A negative i counts the filling phase: -n means empty and -1 means one slot is left.
        /// From 0 on, i is the next slot to overwrite, which holds the oldest sample.
        /// </summary>
        private int        i;

        public TimingAverage(int n)
        {
            this.v = new TimeSpan[n];
            this.i = -n;
        }

        public void Update(TimeSpan t)
        {
            // A default struct has no array, so the first Update gives it a 60-sample window.
            if (this.v == null) {
                this.v = new TimeSpan[60];
                this.i = -60;
            }
            if (this.i < 0) {
                this.v[this.v.Length + this.i++] = t;
            } else {
                this.v[this.i] = t;
                this.i = (this.i + 1) % this.v.Length;
            }
        }

        public TimeSpan GetValue()
        {
            TimeSpan min, max;
            return GetValue(out min, out max);
        }

        public TimeSpan GetValue(out TimeSpan min, out TimeSpan max)
        {
            if (this.v == null || this.i == -this.v.Length) {
                min = max = TimeSpan.Zero;
                return TimeSpan.Zero;
            }

            // While filling, only the first Length + i slots hold samples, and v[0] is always one
            // of them.
            int valid = (this.i < 0) ? (this.v.Length + this.i) : this.v.Length;
            TimeSpan sum = min = max = this.v[0];
            for (int j = 1; j < valid; j++) {
                TimeSpan m = this.v[j];
                if (m < min) min = m;
                if (m > max) max = m;
                sum += m;
            }
            return new TimeSpan(sum.Ticks / valid);
        }

        public override string ToString()
        {
            TimeSpan min, max;
            TimeSpan val = GetValue(out min, out max);
            return String.Format("{0,4:#0.0} [{1,4:#0.0}, {2,4:#0.0}]",
                val.TotalMilliseconds, min.TotalMilliseconds, max.TotalMilliseconds);
        }
    }
}
