/*
 * Skeleton item that plays several of the skeleton's animations at once. Each animation has its
 * own clock and animation player, and all of them drive the one shared pose. The per-animation
 * state array is built lazily from the skeleton's animation list. A player is created the first
 * time an animation is looked up by name, so any call naming an animation sets it up. Each
 * playback update advances every enabled clock, wraps its elapsed time into the animation's
 * length, updates the pose and then resolves the interjected group order.
 */
using System;



using Henchmen.Lua;

using Cobalt.Base;
using Cobalt.Lua;
using Cobalt.Render;

namespace Cobalt.UI
{
	public class MultiAnimSkeleton : AbstractSkeleton
    {
    	public MultiAnimSkeleton (Context context) : base(context)
		{
			this.Metatable = context.mtMultiAnimSkeleton;
		}
		
		#region Fields

		/// <summary>
		/// One entry per skeleton animation, in the skeleton's order. It is null until first
		/// needed, and ResetAnimState drops it.
		/// </summary>
		private PlayState[] animPlayers;

		#endregion

		#region Public Methods

		/// <summary>
		/// Does nothing once built or while no skeleton is set. New entries hold only the animation
		/// name; players come later from FindAnim.
		/// </summary>
		private void AnimPlayersNeeded()
		{
			if (animPlayers != null)
				return;
			
			Skeleton2D skeleton = SourceSkeleton;
			if (skeleton == null)
				return;

			animPlayers = new PlayState[skeleton.Animations.Length];
			for (int i = 0; i < animPlayers.Length; i++)
			{
				animPlayers[i].AnimationName = skeleton.Animations[i].Name;
			}
		}

		/// <summary>
		/// Searches linearly by name and returns the entry index, or -1 if none matches. The first
		/// hit on an entry creates its player on the shared pose, hooks the player's events to the
		/// base handler and sets the clock's speed to 1.
		/// </summary>
		private int FindAnim(LString name)
		{
			AnimPlayersNeeded();
			if (animPlayers == null)
				return -1;
			
			for (int i = 0; i < animPlayers.Length; i++)
			{
				if (name.Equals(animPlayers[i].AnimationName))
				{
					if (animPlayers[i].Player == null)
					{
						animPlayers[i].Player =
							SourceSkeleton.CreateAnimationPlayer(Pose, animPlayers[i].AnimationName);
						animPlayers[i].Player.EventTriggered +=
							new Skeleton2D.AnimationEventCallback(OnAnimPlayerEventTriggered);
						animPlayers[i].AnimationClock.TimeScale = 1f;
					}
					return i;
				}
			}

			return -1;
		}

		/// <summary>
		/// Resumes the named clock from the context's current time. Unknown names are ignored.
		/// </summary>
		public void             Play(LString animName)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return;
			
			animPlayers[index].AnimationClock.Resume(this.Context.CurrentTime);
		}

		public void             Pause(LString animName)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return;
			
			animPlayers[index].AnimationClock.Pause();
		}

		/// <summary>
		/// Returns 1 for an unknown name.
		/// </summary>
		public float            GetPlaySpeed(LString animName)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return 1f;

			return animPlayers[index].AnimationClock.TimeScale;
		}

		public void             SetPlaySpeed(LString animName, float speed)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return;

			animPlayers[index].AnimationClock.TimeScale = speed;
		}

		/// <summary>
		/// Returns zero for an unknown name, otherwise the player's animation length.
		/// </summary>
		public TimeSpan         GetAnimLength(LString animName)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return TimeSpan.Zero;
			
			return animPlayers[index].Player.AnimationLength;
		}

		public TimeSpan         GetPlaybackTime(LString animName)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return TimeSpan.Zero;
			
			return animPlayers[index].Player.AnimationTime;
		}

		/// <summary>
		/// Wraps the time into the animation length with Helpers.Mod. If the clock is enabled, the
		/// next UpdatePlaybackState replaces this time with one taken from the clock's elapsed
		/// time.
		/// </summary>
		public void             SetPlaybackTime(LString animName, TimeSpan playbackTime)
		{
			int index = FindAnim(animName);
			if (index == -1)
				return;
			
			var animPlayer = animPlayers[index].Player;
			animPlayer.AnimationTime = Helpers.Mod(playbackTime, animPlayer.AnimationLength);
		}
		
		#endregion

		#region Animation Management

		/// <summary>
		/// Does not call the base update, and does nothing until some call has built the players.
		/// Clocks that are not enabled leave their player's time unchanged. An animation with zero
		/// length is given no time.
		/// </summary>
		protected internal override void UpdatePlaybackState()
		{
			if (animPlayers == null)
				return;

			// Update each player with the appropriate time.
			for (int i = 0; i < animPlayers.Length; i++)
			{
				Skeleton2D.AnimationPlayer animPlayer = animPlayers[i].Player;
				if (animPlayer != null && animPlayers[i].AnimationClock.Enabled) {
					animPlayers[i].AnimationClock.Update(this.Context.CurrentTime);
					
					TimeSpan animLength = animPlayer.AnimationLength;
					if (animLength > TimeSpan.Zero) {
						animPlayer.AnimationTime = Helpers.Mod(animPlayers[i].AnimationClock.Elapsed, animLength);
					}
				}
			}
			// The Pose property creates the pose if needed. It is updated once, after every player
			// has set its time.
			Pose.UpdateDirtyValues();

			UpdateInterjectionOrder();
		}

        /// <summary>
        /// The players were bound to the pose that the base reset discards, so they are dropped and
        /// rebuilt on the next lookup.
        /// </summary>
        protected override void ResetAnimState()
		{
			base.ResetAnimState();
			
			animPlayers = null;
		}

		/// <summary>
		/// Always zero; lengths are queried per animation through GetAnimLength.
		/// </summary>
		protected override TimeSpan GetAnimationLength(LString name)
		{
			return TimeSpan.Zero;
		}
        
        #endregion
		#region Script Support

		/// <summary>
		/// Queue, IdleAnim and LoopMode map to Script_NotSupported, which throws.
		/// </summary>
		internal static Table ConstructMethodTable()
		{
			Table methods = new Table();
			
			methods.Add(ScriptHelpers.Name_Play,			new UserCallback(Script_Play));
			methods.Add(ScriptHelpers.Name_Queue,			new UserCallback(Script_NotSupported));
			methods.Add(ScriptHelpers.Name_Pause,			new UserCallback(Script_Pause));
			methods.Add(ScriptHelpers.Name_AnimLength,		new UserCallback(Script_AnimLength));
			methods.Add(ScriptHelpers.Name_IdleAnim,		new UserCallback(Script_NotSupported));
			methods.Add(ScriptHelpers.Name_PlaySpeed,		new UserCallback(Script_PlaySpeed));
			methods.Add(ScriptHelpers.Name_PlayTime,		new UserCallback(Script_PlaybackTime));
			methods.Add(ScriptHelpers.Name_LoopMode,		new UserCallback(Script_NotSupported));
			methods.Add(ScriptHelpers.Name_AnimNames,		new UserCallback(Script_AnimNames));
			
			return methods;
		}

		private static int Script_Play(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];
			LString animName   = (LString) l[2];

			self.Play(animName);
			
			return 0;
		}
		
		private static int Script_Pause(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];
			LString animName   = (LString) l[2];
			
			self.Pause(animName);
			
			return 0;
		}

		private static int Script_AnimLength(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];
			LString animName   = (LString) l[2];

			TimeSpan time = self.GetAnimLength(animName);
			return l.SetReturnValues(time.TotalSeconds);
		}

		/// <summary>
		/// Sets the speed when a third value is given. It returns the speed just set or the current
		/// one.
		/// </summary>
		private static int Script_PlaySpeed(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];
			LString animName   = (LString) l[2];
			float speed;

			if (l.StackTop >= 3)
			{
				speed = (float) l[3];
				self.SetPlaySpeed(animName, speed);
			}
			else
			{
				speed = self.GetPlaySpeed(animName);
			}
			
			return l.SetReturnValues(speed);
		}
		
		/// <summary>
		/// Times are in seconds. When setting, the value returned is the requested time, not the
		/// wrapped one.
		/// </summary>
		private static int Script_PlaybackTime(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];
			LString animName   = (LString) l[2];
			TimeSpan time;
			
			if (l.StackTop >= 3)
			{
				time = TimeSpan.FromSeconds((double) l[3]);
				self.SetPlaybackTime(animName, time);
			}
			else
			{
				time = self.GetPlaybackTime(animName);
			}
			
			return l.SetReturnValues(time.TotalSeconds);
		}
		
		/// <summary>
		/// Returns a 1-based table of animation names, empty when no skeleton is set.
		/// </summary>
		private static int Script_AnimNames(Thread l)
		{
			MultiAnimSkeleton self = (MultiAnimSkeleton) (Table) l[1];

			Skeleton2D skeleton = self.SourceSkeleton;
			Table names = new Table(skeleton != null ? skeleton.Animations.Length : 0, 0);

			if (skeleton != null)
			{
				for (int i = 0; i < skeleton.Animations.Length; i++)
				{
					names[i+1] = skeleton.Animations[i].Name;
				}
			}

			return l.SetReturnValues(names);
		}

		private static int Script_NotSupported(Thread l)
		{
			throw new NotSupportedException("skelMultiAnim doesn't support this method");
		}
		
		#endregion

		/// <summary>
		/// Mutable struct held in an array, so its fields are changed in place through
		/// animPlayers[i].
		/// </summary>
		private struct PlayState
		{
			public LString AnimationName;
			public Clock AnimationClock;
			public Skeleton2D.AnimationPlayer Player;
		}
    }
}
