// Stand-in for the PlayStation Mobile SDK: sound effects from RIFF/WAVE bytes. Nothing is heard; the
// players keep their settings and their play position.
using System;

namespace Sce.PlayStation.Core.Audio
{
    public enum SoundStatus : uint
    {
        Stopped = 0, Playing = 1
    }

    public class Sound : IDisposable
    {
        private readonly double duration;

        public Sound(byte[] fileImage)
        {
            this.duration = WaveDuration.Of(fileImage);
        }

        public SoundPlayer CreatePlayer()
        {
            return new SoundPlayer(this.duration);
        }

        public void Dispose()
        {
        }
    }

    public class SoundPlayer : IDisposable
    {
        private readonly PlaybackClock clock;

        internal SoundPlayer(double duration)
        {
            this.clock = new PlaybackClock(duration);
            Volume = 1.0f;
        }

        public SoundStatus Status { get { return this.clock.IsPlaying ? SoundStatus.Playing : SoundStatus.Stopped; } }
        public float Volume { get; set; }
        public bool Loop { get { return this.clock.Loop; } set { this.clock.Loop = value; } }
        public double Time { get { return this.clock.Time; } set { this.clock.Time = value; } }
        public double Duration { get { return this.clock.Duration; } }

        public void Play()
        {
            this.clock.Play();
        }

        /// <summary>
        /// Keeps the position.
        /// </summary>
        public void Stop()
        {
            this.clock.Pause();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
