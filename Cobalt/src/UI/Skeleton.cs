/*
 * Skeleton item that plays one animation at a time. The base class supplies the current animation
 * name and playback time. Each update loads that animation into a single player bound to the pose,
 * sets the player's time and then updates the pose.
 */
using System;



using Henchmen.Lua;

using Cobalt.Lua;
using Cobalt.Render;

namespace Cobalt.UI
{
	public class Skeleton : AbstractSkeleton
    {
    	public Skeleton (Context context) : base(context)
		{
			this.Metatable = context.mtSkeleton;
		}

		#region Fields

		private Skeleton2D.AnimationPlayer animPlayer;
		
		
		#endregion

		#region Animation Management

		/// <summary>
		/// The player is created once per source. The animation is reloaded only when the current
		/// name differs from the loaded one, and hasAnimation records whether loading succeeded.
		/// </summary>
		protected internal override void UpdatePlaybackState()
		{
			base.UpdatePlaybackState();

			if (SourceSkeleton == null)
				return;

			if (animPlayer == null)
			{
				animPlayer = SourceSkeleton.CreateAnimationPlayer(Pose);
				animPlayer.EventTriggered += new Skeleton2D.AnimationEventCallback(OnAnimPlayerEventTriggered);
			}
			if (!currentAnimationName.Equals(animPlayer.AnimationName))
			{
				hasAnimation = animPlayer.LoadAnimation(currentAnimationName);
			}

			animPlayer.AnimationTime = CurrentPlaybackTime;
			pose.UpdateDirtyValues();
		}

        /// <summary>
        /// Holds the player at the cutoff time when the ended animation is the loaded one.
        /// </summary>
        protected override void OnAnimEnded(LString animName, TimeSpan cutoffTime)
        {
        	if (animPlayer != null && animName.Equals(animPlayer.AnimationName))
        	{
        		animPlayer.AnimationTime = cutoffTime;
        	}

        	base.OnAnimEnded(animName, cutoffTime);
        }

        protected override void ResetAnimState()
		{
			base.ResetAnimState();
			
			animPlayer = null;
		}
        
        #endregion
		#region Script Support

		internal bool hasAnimation;

		private static Table ConstructMethodTable()
		{
			Table methods = new Table();
			
			return methods;
		}
		
		#endregion
    }
}
