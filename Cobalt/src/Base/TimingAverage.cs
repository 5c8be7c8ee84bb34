using System;

namespace Cobalt.Base
{
    public struct TimingAverage
    {
        private TimeSpan[] samples;
        /// <summary>
        /// A negative cursor counts the filling phase: -n means empty and -1 means one slot is
        /// left. From 0 on, cursor is the next slot to overwrite, which holds the oldest sample.
        /// </summary>
        private int        cursor;

        public TimingAverage(int n)
        {
            this.samples = new TimeSpan[n];
            this.cursor = -n;
        }

        public void Update(TimeSpan t)
        {
            // A default struct has no array, so the first Update gives it a 60-sample window.
            if (this.samples == null) {
                this.samples = new TimeSpan[60];
                this.cursor = -60;
            }
            if (this.cursor < 0) {
                this.samples[this.samples.Length + this.cursor++] = t;
            } else {
                this.samples[this.cursor] = t;
                this.cursor = (this.cursor + 1) % this.samples.Length;
            }
        }

        public TimeSpan GetValue()
        {
            TimeSpan min, max;
            return GetValue(out min, out max);
        }

        public TimeSpan GetValue(out TimeSpan min, out TimeSpan max)
        {
            if (this.samples == null || this.cursor == -this.samples.Length) {
                min = max = TimeSpan.Zero;
                return TimeSpan.Zero;
            }

            // While filling, only the first Length + cursor slots hold samples, and samples[0] is
            // always one of them.
            int valid = (this.cursor < 0) ? (this.samples.Length + this.cursor) : this.samples.Length;
            TimeSpan sum = min = max = this.samples[0];
            for (int j = 1; j < valid; j++) {
                TimeSpan m = this.samples[j];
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
