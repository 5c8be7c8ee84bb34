// Stand-in for the PlayStation Mobile SDK: background music from a file. Nothing is heard; the player
// keeps its settings and its play position, and its duration is known when the file is a WAVE or an
// MP3 file.
using System;
using System.IO;

namespace Sce.PlayStation.Core.Audio
{
    public enum BgmStatus : uint
    {
        Stopped = 0, Playing = 1, Paused = 2
    }

    public class Bgm : IDisposable
    {
        private readonly double duration;

        /// <summary>
        /// A missing file throws an IOException.
        /// </summary>
        public Bgm(string filename)
        {
            byte[] file = File.ReadAllBytes(filename);
            this.duration = WaveDuration.Of(file);
            if (this.duration == 0) this.duration = Mp3Duration.Of(file);
        }

        public BgmPlayer CreatePlayer()
        {
            return new BgmPlayer(this.duration);
        }

        public void Dispose()
        {
        }
    }

    public class BgmPlayer : IDisposable
    {
        private readonly PlaybackClock clock;
        private bool paused;

        internal BgmPlayer(double duration)
        {
            this.clock = new PlaybackClock(duration);
            Volume = 1.0f;
        }

        public BgmStatus Status
        {
            get { return this.clock.IsPlaying ? BgmStatus.Playing : this.paused ? BgmStatus.Paused : BgmStatus.Stopped; }
        }

        public float Volume { get; set; }
        public bool Loop { get { return this.clock.Loop; } set { this.clock.Loop = value; } }
        public double LoopStart { get { return this.clock.LoopStart; } set { this.clock.LoopStart = value; } }
        public double LoopEnd { get { return this.clock.LoopEnd; } set { this.clock.LoopEnd = value; } }
        public double Time { get { return this.clock.Time; } set { this.clock.Time = value; } }
        public double Duration { get { return this.clock.Duration; } }

        public void Play()
        {
            this.paused = false;
            this.clock.Play();
        }

        public void Pause()
        {
            if (!this.clock.IsPlaying) return;
            this.paused = true;
            this.clock.Pause();
        }

        /// <summary>
        /// Rewinds to the start.
        /// </summary>
        public void Stop()
        {
            this.paused = false;
            this.clock.Pause();
            this.clock.Time = 0;
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
