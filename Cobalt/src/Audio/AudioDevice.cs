/*
 * Manages short sound playback through a pool of internal ClipPlayer objects kept in two singly
 * linked lists, plus one background music player. CreatePlayer moves a player from the free list,
 * or a new one when that list is empty, to the active list and wraps it in a public handle that
 * holds a reference and a sequence number. Tick and the StopAll methods sweep the active list,
 * returning unreferenced players that are not running to the free list. There FreePlayer bumps the
 * sequence number so older handles read as null. Settings made before playback are stored and
 * applied when the PSM SoundPlayer is created.
 */
using System;
using Cobalt.Base;
using Cobalt.Data;
using Sce.PlayStation.Core;
using Sce.PlayStation.Core.Audio;

namespace Cobalt.Audio
{
    public class AudioDevice : IDisposable
    {
        /// <summary>
        /// Head of the players handed out and not yet swept, linked through ClipPlayer.Next.
        /// </summary>
        private ClipPlayer activeList;
        /// <summary>
        /// Head of the idle players ready for reuse; the constructor fills it with 16.
        /// </summary>
        private ClipPlayer freeList;

        public AudioDevice()
        {
            this.InitClipPlayers();
            this.BackgroundMusic = new BackgroundMusicPlayer();
        }

        private void InitClipPlayers()
        {
            for (int i = 0; i < 16; i++) {
                ClipPlayer player = new ClipPlayer();
                player.Next = this.freeList;
                this.freeList = player;
            }
        }

        public Cobalt.Audio.ClipPlayer CreatePlayer(AudioClip clip)
        {
            if (clip == null) throw new ArgumentNullException("clip");

            ClipPlayer player = AllocPlayer();
            player.SetupPlayer(clip);
            return new Cobalt.Audio.ClipPlayer(player);
        }

        public Cobalt.Audio.ClipPlayer CreatePlayer(ResourceHandle clipHandle)
        {
            if (clipHandle == null) throw new ArgumentNullException("clipHandle");

            ClipPlayer player = AllocPlayer();
            player.SetupPlayer(clipHandle);
            return new Cobalt.Audio.ClipPlayer(player);
        }

        /// <summary>
        /// Takes the head of the free list; if that list is empty a new player is made. The pool
        /// therefore grows past 16, and the extra players join the free list once they are swept.
        /// The player is pushed on the front of the active list.
        /// </summary>
        private ClipPlayer AllocPlayer()
        {
            ClipPlayer player = this.freeList;
            if (player != null) {
                this.freeList = player.Next;
                player.Next = null;
            } else {
                player = new ClipPlayer();
            }

            player.Next = this.activeList;
            this.activeList = player;
            return player;
        }

        /// <summary>
        /// Without calls to Tick or a StopAll method, active players are never returned to the free
        /// list.
        /// </summary>
        public void Tick()
        {
            this.SweepActivePlayers();
        }

        public void StopAllSounds()
        {
            for (ClipPlayer player = this.activeList; player != null; player = player.Next) {
                player.Stop();
            }
            SweepActivePlayers();
        }

        public void StopAllFireAndForgetSounds()
        {
            // Only players that no handle still references are stopped; referenced ones keep
            // playing and stay active.
            for (ClipPlayer player = this.activeList; player != null; player = player.Next) {
                if (!player.IsReferenced) player.Stop();
            }
            SweepActivePlayers();
        }

        /// <summary>
        /// Unlinks players in one pass. With an active list A→B→C where only B can be freed, prev
        /// stays A and A.Next becomes C. If A is freed instead, activeList itself moves to B. Each
        /// freed player is released and pushed on the free list.
        /// </summary>
        private void SweepActivePlayers()
        {
            ClipPlayer prev = null, cur = this.activeList;

            while (cur != null) {
                if (cur.ShouldFreePlayer()) {
                    ClipPlayer freed = cur;
                    if (prev != null) {
                        cur = prev.Next = cur.Next;
                    } else {
                        cur = this.activeList = cur.Next;
                    }

                    freed.FreePlayer();
                    freed.Next = this.freeList;
                    this.freeList = freed;
                } else {
                    prev = cur;
                    cur = cur.Next;
                }
            }
        }

        /// <summary>
        /// Stops and releases every active player, then unloads the music track.
        /// </summary>
        public void Dispose()
        {
            ClipPlayer next;
            for (ClipPlayer cur = this.activeList; cur != null; cur = next) {
                next = cur.Next;
                cur.Stop();
                cur.FreePlayer();
                cur.Next = this.freeList;
                this.freeList = cur;
            }
            this.BackgroundMusic.UnloadTrack();
        }

        public BackgroundMusicPlayer BackgroundMusic { get; private set; }

        internal class ClipPlayer
        {
            /// <summary>
            /// Created lazily by PlayerNeeded. It is disposed by FreePlayer, or by Play when the
            /// sound has zero duration.
            /// </summary>
            private SoundPlayer   psmPlayer;
            /// <summary>
            /// A player is set up from either a handle or a clip; with a handle, the clip is
            /// fetched from it when first needed.
            /// </summary>
            private ResourceHandle clipHandle;
            private AudioClip      clip;

            /// <summary>
            /// Saved settings, used while no psmPlayer exists and copied onto it when it is
            /// created.
            /// </summary>
            private double svPlaybackTime;
            private float  svVolume;
            private bool   svLoop;

            internal ClipPlayer Next;

            /// <summary>
            /// Starts at 1 and is never 0, so a handle holding 0 never matches.
            /// </summary>
            private uint sequenceNumber = 1;
            /// <summary>
            /// Number of public handles bound to this player; while it is above zero, the sweep
            /// keeps the player.
            /// </summary>
            private int  refCount;

            internal void SetupPlayer(ResourceHandle clipHandle)
            {
                this.clipHandle = clipHandle;
                SetupPlayer();
            }

            internal void SetupPlayer(AudioClip clip)
            {
                this.clip = clip;
                SetupPlayer();
            }

            /// <summary>
            /// Resets the saved settings so a reused player does not inherit its previous volume,
            /// position or loop flag.
            /// </summary>
            private void SetupPlayer()
            {
                this.svPlaybackTime = 0.0;
                this.svVolume = 1.0f;
                this.svLoop = false;
            }

            /// <summary>
            /// Bumps the sequence number first so every outstanding handle turns null, then
            /// disposes the PSM player and closes the clip handle.
            /// </summary>
            internal void FreePlayer()
            {
                InvalidateSequenceNumber();

                if (this.psmPlayer != null) {
                    this.psmPlayer.Dispose();
                    this.psmPlayer = null;
                }

                if (this.clipHandle != null) {
                    this.clipHandle.Close();
                    this.clipHandle = null;
                }

                this.clip = null;
            }

            /// <summary>
            /// True when no handle holds the player and it either never created a PSM player or
            /// that player has stopped. A player that was created but never played is therefore
            /// freed at the next sweep once its handles are released.
            /// </summary>
            internal bool ShouldFreePlayer()
            {
                return this.refCount == 0 &&
                        (this.psmPlayer == null || this.psmPlayer.Status == SoundStatus.Stopped);
            }

            private void ClipNeeded()
            {
                if (this.clip != null) return;
                this.clip = (AudioClip)this.clipHandle.GetResource();
            }

            /// <summary>
            /// Creates the PSM player on demand from the clip and applies only the saved settings
            /// that differ from the defaults. If the clip cannot be obtained, psmPlayer stays null
            /// and Play does nothing.
            /// </summary>
            private void PlayerNeeded()
            {
                if (this.psmPlayer != null) return;
                ClipNeeded();
                if (this.clip == null) return;

                this.psmPlayer = this.clip.PsSound.CreatePlayer();
                if (this.svVolume != 1.0f) {
                    this.psmPlayer.Volume = this.svVolume;
                }
                if (this.svPlaybackTime != 0.0) this.psmPlayer.Time = this.svPlaybackTime;
                if (this.svLoop) {
                    this.psmPlayer.Loop = true;
                }
            }

            public TimeSpan Duration             { get { ClipNeeded();  return this.clip.Duration; } }

            /// <summary>
            /// Reads and writes go to the PSM player when it exists, otherwise to the saved value
            /// in seconds.
            /// </summary>
            public TimeSpan PlaybackTime
            {
                get { return TimeSpan.FromSeconds(this.psmPlayer != null ? this.psmPlayer.Time : this.svPlaybackTime); }
                set
                {
                    if (this.psmPlayer != null) this.psmPlayer.Time = value.TotalSeconds;
                    else                        this.svPlaybackTime = value.TotalSeconds;
                }
            }
            
            /// <summary>
            /// Unlike the PlaybackTime setter, this setter always updates the saved value as well.
            /// </summary>
            public float  Volume
            {
                get { return this.psmPlayer == null ? this.svVolume : this.psmPlayer.Volume; }
                set
                {
                    this.svVolume = value;
                    if (this.psmPlayer != null) this.psmPlayer.Volume = value;
                }
            }

            public bool Loop
            {
                get { return this.psmPlayer == null ? this.svLoop : this.psmPlayer.Loop; }
                set
                {
                    this.svLoop = value;
                    if (this.psmPlayer != null) this.psmPlayer.Loop = value;
                }
            }

            public bool IsPlaying { get { return this.psmPlayer != null && this.psmPlayer.Status == SoundStatus.Playing; } }

            /// <summary>
            /// A zero-length sound is not played; its player is disposed, so IsPlaying stays false.
            /// </summary>
            public void Play()  { PlayerNeeded(); if (this.psmPlayer != null) { if (this.psmPlayer.Duration == 0.0) { this.psmPlayer.Dispose(); this.psmPlayer = null; } else { this.psmPlayer.Play(); } } }
            /// <summary>
            /// Pause stops the PSM player but leaves its Time as it is, whereas Stop also sets Time
            /// back to 0.
            /// </summary>
            public void Pause() { if (this.psmPlayer == null) return; this.psmPlayer.Stop(); }
            public void Stop()  { if (this.psmPlayer == null) return; this.psmPlayer.Stop(); this.psmPlayer.Time = 0.0; }

            public bool IsReferenced { get { return this.refCount != 0; } }

            public uint BindReference()
            {
                this.refCount++;
                return this.sequenceNumber;
            }

            /// <summary>
            /// A stale sequence number is ignored, so releasing a handle after its player was
            /// recycled does not touch the new owner's count. A matching release with a zero count
            /// throws.
            /// </summary>
            public void ReleaseReference(uint sequenceNumber)
            {
                if (this.sequenceNumber != sequenceNumber) return;

                if (this.refCount == 0) {
                    throw new InvalidOperationException();
                }

                this.refCount--;
            }

            public bool CheckReference(uint sequenceNumber)
            {
                return this.sequenceNumber == sequenceNumber;
            }

            /// <summary>
            /// Skips 0 on wrap-around so the value can never equal the one held by null handles.
            /// </summary>
            private void InvalidateSequenceNumber()
            {
                this.sequenceNumber++;
                if (this.sequenceNumber == 0) this.sequenceNumber = 1;
            }
        }

        /// <summary>
        /// Wraps one PSM BgmPlayer; the members that act on the player do nothing when no track is
        /// loaded.
        /// </summary>
        public class BackgroundMusicPlayer
        {
            private Bgm       bgm;
            private BgmPlayer player;
            /// <summary>
            /// Kept across tracks and applied to each newly loaded player.
            /// </summary>
            private float     svVolume = 1.0f;

            internal BackgroundMusicPlayer()
            {
            }

            /// <summary>
            /// Any previous track is unloaded first. An empty system path, or an IOException from
            /// Bgm, leaves no track loaded without reporting it.
            /// </summary>
            public void LoadTrack(FileSystem fs, string path)
            {
                UnloadTrack();

                string sysPath = fs.GetSystemPath(path);
                if (String.IsNullOrEmpty(sysPath)) return;
                try {
                    this.bgm = new Bgm(sysPath);
                } catch (System.IO.IOException) {
                    return;
                }
                this.player = this.bgm.CreatePlayer();
                if (this.svVolume != 1.0f) {
                    this.player.Volume = this.svVolume;
                }
            }

            /// <summary>
            /// Keyed on player, which LoadTrack sets only after bgm was created, so bgm is non-null
            /// whenever player is.
            /// </summary>
            public void UnloadTrack()
            {
                if (this.player == null) return;
                Stop();
                this.player.Dispose();
                this.player = null;
                this.bgm.Dispose();
                this.bgm = null;
            }

            public bool IsLoaded { get { return this.player != null; } }

            /// <summary>
            /// Positions are passed in seconds, and looping is switched on.
            /// </summary>
            public void SetLoopPoints(TimeSpan loopStart, TimeSpan loopEnd)
            {
                if (this.player == null) return;
                this.player.LoopStart = loopStart.TotalSeconds;
                this.player.LoopEnd = loopEnd.TotalSeconds;
                this.player.Loop = true;
            }

            public void ClearLoopPoints()
            {
                if (this.player == null) return;
                this.player.Loop = false;
            }

            public bool IsPlaying { get { return this.player != null && this.player.Status == BgmStatus.Playing; } }

            public void Play()  { if (this.player == null) return; this.player.Play(); }
            public void Pause() { if (this.player == null) return; this.player.Pause(); }
            public void Stop()  { if (this.player == null) return; this.player.Stop(); }

            public TimeSpan Duration
            {
                get { return this.player == null ? TimeSpan.Zero : TimeSpan.FromSeconds(this.player.Duration); }
            }

            public TimeSpan PlaybackTime
            {
                get { return this.player == null ? TimeSpan.Zero : TimeSpan.FromSeconds(this.player.Time); }
            }

            public float Volume
            {
                get { return this.svVolume; }
                set { this.svVolume = value; if (this.player != null) this.player.Volume = value; }
            }
        }
    }
}
