/*
 * Public handle to a pooled AudioDevice player: a struct holding the player and the sequence
 * number returned by BindReference. Each member first checks IsNullHandle, which compares that
 * number with the player's current one and drops the player once it has been recycled. Stale
 * handles therefore read default values and ignore calls. Release gives the reference back.
 */
using System;
using Cobalt.Data;
using Sce.PlayStation.Core.Audio;

namespace Cobalt.Audio
{
    public struct ClipPlayer : IDisposable
    {
        internal AudioDevice.ClipPlayer player;
        /// <summary>
        /// Copying the struct copies this value without binding a new reference; CloneHandle binds
        /// one.
        /// </summary>
        private  uint sequenceNumber;

        internal ClipPlayer(AudioDevice.ClipPlayer player)
        {
            this.player = player;
            this.sequenceNumber = player != null ? player.BindReference() : 0;
        }

        public bool IsNullHandle
        {
            get
            {
                // Clearing player on a mismatch lets later checks skip the comparison.
                if (this.player != null && !this.player.CheckReference(this.sequenceNumber)) {
                    this.player = null;
                }
                return this.player == null;
            }
        }

        public TimeSpan Duration            { get { return IsNullHandle ? TimeSpan.Zero : this.player.Duration; } }

        public TimeSpan PlaybackTime
        {
            get { return IsNullHandle ? TimeSpan.Zero : this.player.PlaybackTime; }
            set { if (!IsNullHandle) this.player.PlaybackTime = value; }
        }

        public float Volume
        {
            get { return IsNullHandle ? 1.0f : this.player.Volume; }
            set { if (!IsNullHandle) this.player.Volume = value; }
        }

        public bool IsPlaying               { get { return IsNullHandle ? false : this.player.IsPlaying; } }

        public void Play()                  { if (IsNullHandle) return; this.player.Play(); }
        public void Pause()                 { if (IsNullHandle) return; this.player.Pause(); }
        public void Stop()                  { if (IsNullHandle) return; this.player.Stop(); }

        /// <summary>
        /// Decrements the player's count only when the sequence number still matches; the handle is
        /// null afterwards.
        /// </summary>
        public void Release()
        {
            if (this.player == null) return;
            this.player.ReleaseReference(this.sequenceNumber);
            this.player = null;
            this.sequenceNumber = 0;
        }

        public void Dispose()
        {
            Release();
        }

        public ClipPlayer CloneHandle()
        {
            return new ClipPlayer(IsNullHandle ? null : this.player);
        }
    }
}
