/*
 * Animation that shows a fixed list of sprites, each for the same frameDuration. SpriteSetLoader
 * fills the internal fields.
 */
using System;

namespace Cobalt.Render
{
	public class FlipBook
	{
		internal TimeSpan frameDuration;
		internal Sprite[] frames;

		public TimeSpan FrameDuration
		{
			get { return frameDuration; }
		}

		public int NumFrames
		{
			get { return frames.Length; }
		}

		public TimeSpan Duration
		{
			// Total length is per-frame ticks times frame count, so 100 ms over 8 frames gives 800
			// ms.
			get { return new TimeSpan(frameDuration.Ticks * frames.Length); }
		}

		public Sprite this[int index]
		{
			get { return frames[index]; }
		}
	}
}
