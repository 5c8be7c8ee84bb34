/*
 * Plays named animations on a drawable item by turning a pausable clock with a speed scale into a
 * playback position within the current animation. Queue chains entries end to end on the clock's
 * timeline. UpdatePlaybackState removes finished entries, raises the script OnAnimEnded callback
 * for each one, and falls back to the idle animation when nothing queued is playing. The position
 * it picks is then folded by LoopingMode into CurrentPlaybackTime. Subclasses supply animation
 * lengths; FlipBook looks them up in a sprite set whose resource handle it may own. Static Script_
 * methods expose these controls to Lua through a method table.
 */
using Cobalt.Base;
using Cobalt.Data;
using Cobalt.Render;
using Henchmen.Lua;

namespace Cobalt.UI {
	public abstract class Animatable : Drawable {
		Clock clock;
		LString idleAnimation;
		SList<AnimEntry> animQueue;

		internal LString currentAnimationName;
		/// <summary>
		/// Clock time from which the idle animation counts. It is set to the end time of each entry
		/// that leaves the queue, so idle playback restarts there at IdlePlayTimeOffset.
		/// </summary>
		internal Time idleStartTime;
		/// <summary>
		/// Lazily filled length of the idle animation. Null means it must be asked for again, which
		/// the IdleAnimation setter and FlushCachedAnimationData both force.
		/// </summary>
		System.TimeSpan? idleAnimationLength;

		protected abstract System.TimeSpan GetAnimationLength(LString name);

		protected Animatable(Context context)
		: base(context) {
			clock.TimeScale = 1;
			LoopingMode = AnimationLoopingMode.Repeat;
		}

		/// <summary>
		/// Timeline used by every queue entry and by idleStartTime: the clock's elapsed time added
		/// to a default Time.
		/// </summary>
		protected Time ClockTime { get { return new Time() + clock.Elapsed; } }

		public System.TimeSpan IdlePlayTimeOffset { get; set; }
		public AnimationLoopingMode LoopingMode { get; set; }

		public float PlaybackSpeed {
			get { return clock.TimeScale; }
			set { clock.TimeScale = value; }
		}

		public void Pause() {
			clock.Pause();
		}

		public void Play() {
			clock.Resume(Context.CurrentTime);
		}

		/// <summary>
		/// Replaces the whole queue with one animation and resumes the clock. An unknown name
		/// leaves the queue empty, so the idle animation shows.
		/// </summary>
		public void Play(LString animName) {
			animQueue.Clear();
			Queue(animName);
			Play();
		}

		public void Queue(LString animName) {
			var entry = new AnimEntry();
			entry.AnimName = animName;
			entry.Duration = GetAnimationLength(animName);
			// Non-positive lengths drop the request silently; this includes the -1 tick that
			// FlipBook reports for an unknown name.
			if (entry.Duration <= System.TimeSpan.Zero) return;
			// Entries are chained. With the clock at 5 s, queuing a 2 s animation gives 5 to 7 s,
			// and a following 3 s one gives 7 to 10 s.
			entry.StartTime = animQueue.Count != 0 ? animQueue[animQueue.Count - 1].EndTime : ClockTime;

			animQueue.Add(entry);
		}

		public LString IdleAnimation {
			get { return idleAnimation; }
			set {
				if (idleAnimation == value) return;
				idleAnimation = value;
				idleAnimationLength = null;
			}
		}

		/// <summary>
		/// Returns to the constructed state except for LoopingMode and IdlePlayTimeOffset, which
		/// keep their values. The clock is left paused and reset at speed 1.
		/// </summary>
		public void ResetAnimationState() {
			idleAnimation = new LString();
			idleAnimationLength = null;
			idleStartTime = Time.Zero;
			animQueue.Clear();
			clock.Pause();
			clock.Reset();
			clock.TimeScale = 1;
			currentAnimationName = new LString();
		}

		protected internal virtual void UpdatePlaybackState() {
			clock.Update(Context.CurrentTime);
			var clockTime = ClockTime;

			// Advance to the current animation.
			while (animQueue.Count != 0 && animQueue[0].EndTime <= clockTime) {
				var prevAnim = animQueue[0].AnimName;
				// Several entries may end within one update. Each one raises its callback in queue
				// order before the next entry is examined.
				OnAnimEnded(prevAnim, animQueue[0].Duration);
				// Idle time is measured from the end of the last finished entry, not from the
				// update that noticed it.
				idleStartTime = animQueue[0].EndTime;
				animQueue.RemoveAt(0);
			}

			System.TimeSpan playTime, playLength;
			// The head entry plays only once its start time is reached. Until then, or when the
			// queue is empty, the idle animation drives playback.
			if (animQueue.Count != 0 && animQueue[0].StartTime <= clockTime) {
				currentAnimationName = animQueue[0].AnimName;
				playTime = clockTime - animQueue[0].StartTime;
				playLength = animQueue[0].Duration;
			} else {
				currentAnimationName = idleAnimation;
				playTime = clockTime - idleStartTime + IdlePlayTimeOffset;
				// A nil idle animation is never measured, so its length stays null and playLength
				// becomes zero, which skips the looping step below.
				if (idleAnimationLength == null && idleAnimation.IsNotNil) {
					idleAnimationLength = GetAnimationLength(idleAnimation);
				}
				playLength = idleAnimationLength.GetValueOrDefault();
			}

			// Mold the play time according to the looping mode.
			if (playLength > System.TimeSpan.Zero) {
				switch (LoopingMode) {
				case AnimationLoopingMode.None: break;
				case AnimationLoopingMode.Repeat: {
					// Repeat wraps play time into a single length using Helpers.Mod.
					playTime = Helpers.Mod(playTime, playLength);
					break;
				}
				case AnimationLoopingMode.PingPong: {
					// PingPong folds time back and forth. With a 10-tick length, 25 ticks gives q
					// = 2 and plays 5 ticks forward; 15 ticks gives q = 1, so the odd pass plays
					// backward to 10 - 5 = 5.
					var ticks = playTime.Ticks;
					var q = ticks / playLength.Ticks;
					ticks -= playLength.Ticks * q;
					if (q % 2 != 0) ticks = playLength.Ticks - ticks;
					playTime = new System.TimeSpan(ticks);
					break;
				}
				case AnimationLoopingMode.Hold: {
					// Hold stops at the end of the animation, while None lets play time run past
					// the length.
					if (playTime > playLength) {
						playTime = playLength;
					}
					break;
				}
				}
			}

			CurrentPlaybackTime = playTime;
		}

		/// <summary>
		/// Pushes the finished animation's name and runs the script's OnAnimEnded handler with that
		/// name as its argument.
		/// </summary>
		protected virtual void OnAnimEnded(LString animName, System.TimeSpan cutoffTime) {
			var thread = ScriptThread;
			thread.Push(animName);
			RunCallback(ScriptHelpers.Name_OnAnimEnded, 1, 0, thread);
		}

		protected internal System.TimeSpan CurrentPlaybackTime { get; private set; }

		protected void FlushCachedAnimationData() {
			idleAnimationLength = null;
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();

			result.Add(ScriptHelpers.Name_Play, new UserCallback(Script_Play));
			result.Add(ScriptHelpers.Name_Queue, new UserCallback(Script_Queue));
			result.Add(ScriptHelpers.Name_Pause, new UserCallback(Script_Pause));
			result.Add(ScriptHelpers.Name_IdleAnim, new UserCallback(Script_IdleAnim));
			result.Add(ScriptHelpers.Name_PlaySpeed, new UserCallback(Script_PlaySpeed));
			result.Add(ScriptHelpers.Name_LoopMode, new UserCallback(Script_LoopMode));
			result.Add(ScriptHelpers.Name_IdleOffset, new UserCallback(Script_IdleOffset));

			return result;
		}

		/// <summary>
		/// Called from Lua as play(self, name). A nil name only resumes the clock and keeps the
		/// queue.
		/// </summary>
		private static int Script_Play(Thread l) {
			var self = (Animatable)(Table)l[1];

			var animName = l[2].ToLString();
			if (animName.IsNil) {
				self.Play();
			} else {
				self.Play(animName);
			}

			return 0;
		}

		private static int Script_Queue(Thread l) {
			var self = (Animatable)(Table)l[1];

			var animName = (LString)l[2];
			self.Queue(animName);

			return 0;
		}

		private static int Script_Pause(Thread l) {
			var self = (Animatable)(Table)l[1];
			self.Pause();
			return 0;
		}

		/// <summary>
		/// Getter and setter share one entry point: with a second argument it assigns, and in
		/// either case it returns the current value. The methods below follow the same pattern.
		/// </summary>
		private static int Script_IdleAnim(Thread l) {
			var self = (Animatable)(Table)l[1];

			LString idleAnim;
			if (l.StackTop >= 2) {
				idleAnim = (LString)l[2];
				self.IdleAnimation = idleAnim;
			} else {
				idleAnim = self.idleAnimation;
			}

			return l.SetReturnValues(idleAnim);
		}

		private static int Script_PlaySpeed(Thread l) {
			var self = (Animatable)(Table)l[1];

			float playSpeed;
			if (l.StackTop >= 2) {
				playSpeed = (float)l[2];
				self.PlaybackSpeed = playSpeed;
			} else {
				playSpeed = self.PlaybackSpeed;
			}

			return l.SetReturnValues(playSpeed);
		}

		private static int Script_LoopMode(Thread l) {
			var self = (Animatable)(Table)l[1];

			AnimationLoopingMode loopMode;
			if (l.StackTop >= 2) {
				// The looping mode travels to and from Lua as its integer value.
				loopMode = (AnimationLoopingMode)(int)l[2];
				self.LoopingMode = loopMode;
			} else {
				loopMode = self.LoopingMode;
			}

			return l.SetReturnValues((int)loopMode);
		}

		private static int Script_IdleOffset(Thread l) {
			var self = (Animatable)(Table)l[1];

			System.TimeSpan playOffset;
			if (l.StackTop >= 2) {
				// Lua sees the offset in seconds; it is stored here as a TimeSpan.
				playOffset = System.TimeSpan.FromSeconds((double)l[2]);
				self.IdlePlayTimeOffset = playOffset;
			} else {
				playOffset = self.IdlePlayTimeOffset;
			}

			return l.SetReturnValues(playOffset.TotalSeconds);
		}

		struct AnimEntry {
			public LString AnimName;
			public Time StartTime;
			public System.TimeSpan Duration;
			public Time EndTime { get { return StartTime + Duration; } }
		}
	}

	/// <summary>
	/// Animates through the flip books of a sprite set. An animation's length is the matching flip
	/// book's Duration, and the set may be pinned by a resource handle that this object then owns
	/// and closes.
	/// </summary>
	public class FlipBook : Animatable {
		ResourceHandle spriteRes;

		public FlipBook(Context context)
		: base(context) {
			Metatable = context.mtFlipBook;
		}

		public SpriteSet Source { get; private set; }

		public void SetSource(SpriteSet source) {
			if (ReferenceEquals(Source, source)) return;
			// The cached idle length was measured against the old source, so it is dropped before
			// switching.
			FlushCachedAnimationData();
			// The release runs before the assignment because it also clears Source.
			ReleaseSpriteRes();
			Source = source;
		}

		public void SetSource(ResourceHandle spriteSetHandle, SpriteSet source) {
			// Passing the current set again does nothing, even if the handle differs.
			if (ReferenceEquals(Source, source)) return;
			FlushCachedAnimationData();

			// A handle that is already held is kept open rather than closed and taken again.
			if (!ReferenceEquals(spriteRes, spriteSetHandle)) {
				ReleaseSpriteRes();
			}

			// Both a handle and a set are needed. Missing either one clears the source and
			// releases any handle still held.
			if (spriteSetHandle == null || source == null) {
				ReleaseSpriteRes();
				Source = null;
				return;
			}

			Source = source;
			spriteRes = spriteSetHandle;
		}

		private void ReleaseSpriteRes() {
			if (spriteRes != null) {
				spriteRes.Close();
				spriteRes = null;
				Source = null;
			}
		}

		protected override System.TimeSpan GetAnimationLength(LString name) {
			// A -1 tick length marks an unknown animation; Queue rejects it and the looping step
			// ignores it.
			if (Source == null) return new System.TimeSpan(-1);
			var flipBook = Helpers.FindFlipBook(Source, name);
			if (flipBook == null) return new System.TimeSpan(-1);
			return flipBook.Duration;
		}

		protected override void OnFinalRelease() {
			ReleaseSpriteRes();
			base.OnFinalRelease();
		}

		internal static Table ConstructMethodTable() {
			var result = new Table();

			result.Add(ScriptHelpers.Name_Source, new UserCallback(Script_Source));

			return result;
		}

		private static int Script_Source(Thread l) {
			var self = (FlipBook)(Table)l[1];

			var sourceRef = LocateSpriteSet(self, l[2]);
			self.SetSource(sourceRef.Handle, sourceRef.Value);

			return 0;
		}
	}
}
