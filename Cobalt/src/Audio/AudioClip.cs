using System;
using Cobalt.Data;
using Sce.PlayStation.Core.Audio;

namespace Cobalt.Audio
{
    public class AudioClip : Resource, IDisposable
    {
        internal Sound snd;

        public AudioClipFormat Format { get; internal set; }
        public int SampleRate { get; internal set; }
        public int NumSamples { get; internal set; }

        /// <summary>
        /// Ticks are 100 ns, so 22050 samples at 22050 Hz give 10,000,000 ticks, one second. The
        /// long constant keeps the product from overflowing int.
        /// </summary>
        public TimeSpan Duration { get { return new TimeSpan(this.NumSamples * TimeSpan.TicksPerSecond / this.SampleRate); } }

        public Sound PsSound { get { return this.snd; } }

        protected internal override void Unload()
        {
            if (this.snd == null) return;
            this.snd.Dispose();
            this.snd = null;
        }

        public void Dispose()
        {
            this.Unload();
        }
    }
}
