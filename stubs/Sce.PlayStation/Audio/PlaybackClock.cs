// Stand-in for the PlayStation Mobile SDK: the play position the stand-in's sound and music players
// share. Time advances with the clock while playing, wraps between the loop points when looping, and
// playback stops at the duration otherwise.
using System;
using System.Diagnostics;
using System.IO;
using NLayer;

namespace Sce.PlayStation.Core.Audio
{
    internal class PlaybackClock
    {
        private readonly Stopwatch clock = new Stopwatch();
        private double offset;

        internal readonly double Duration;
        internal bool Loop;
        internal double LoopStart, LoopEnd;

        internal PlaybackClock(double duration)
        {
            Duration = duration;
        }

        internal bool IsPlaying { get { Advance(); return this.clock.IsRunning; } }

        internal double Time
        {
            get { Advance(); return this.offset + this.clock.Elapsed.TotalSeconds; }
            set { this.offset = value; if (this.clock.IsRunning) this.clock.Restart(); }
        }

        /// <summary>
        /// A player that ran to its end starts again from 0.
        /// </summary>
        internal void Play()
        {
            if (!Loop && Time >= Duration) this.offset = 0;
            this.clock.Start();
        }

        internal void Pause()
        {
            this.offset = Time;
            this.clock.Reset();
        }

        // Without loop points (LoopEnd not above LoopStart) the whole sound loops.
        private void Advance()
        {
            if (!this.clock.IsRunning) return;
            double t = this.offset + this.clock.Elapsed.TotalSeconds;
            double start = LoopEnd > LoopStart ? LoopStart : 0, end = LoopEnd > LoopStart ? LoopEnd : Duration;
            if (Loop && t >= end && end > start) {
                this.offset = start + (t - start) % (end - start);
                this.clock.Restart();
            } else if (!Loop && t >= Duration) {
                this.offset = Duration;
                this.clock.Reset();
            }
        }
    }

    /// <summary>
    /// The length in seconds of RIFF/WAVE bytes: data bytes over the fmt chunk's byte rate; 0 for
    /// anything else.
    /// </summary>
    internal static class WaveDuration
    {
        internal static double Of(byte[] file)
        {
            if (file.Length < 12 || BitConverter.ToUInt32(file, 0) != 0x46464952 || BitConverter.ToUInt32(file, 8) != 0x45564157) return 0;
            uint byteRate = 0, dataBytes = 0;
            for (int at = 12; at + 8 <= file.Length; ) {
                uint id = BitConverter.ToUInt32(file, at), size = BitConverter.ToUInt32(file, at + 4);
                if (id == 0x20746D66 && size >= 12) byteRate = BitConverter.ToUInt32(file, at + 16);
                if (id == 0x61746164) dataBytes = size;
                at += 8 + (int)((size + 1) & ~1u);
            }
            return byteRate == 0 ? 0 : (double)dataBytes / byteRate;
        }
    }

    /// <summary>
    /// The length in seconds of MPEG audio bytes (an MP3 file) as the NLayer package reads it; 0 for
    /// anything it doesn't take for MPEG audio.
    /// </summary>
    internal static class Mp3Duration
    {
        internal static double Of(byte[] file)
        {
            try {
                using (var mp3 = new MpegFile(new MemoryStream(file))) return mp3.Duration.TotalSeconds;
            } catch (InvalidDataException) {
                return 0;
            }
        }
    }
}
