// Stand-in for the PlayStation Mobile SDK: touches come from the "touch X Y" input lines that
// SystemEvents.CheckEvents takes, one per frame. A touch is Down on its frame, Up on the next, and
// gone on the one after.
using System.Collections.Generic;
using Sce.PlayStation.Core.Graphics;

namespace Sce.PlayStation.Core.Input
{
    public enum TouchStatus : uint
    {
        None = 0, Down = 1, Up = 2, Move = 3, Canceled = 4
    }

    public struct TouchData
    {
        public bool Skip;
        public int ID;
        public TouchStatus Status;
        public float X;
        public float Y;
    }

    public static class Touch
    {
        private static readonly List<TouchData> touches = new List<TouchData>();
        private static int nextId;

        /// <summary>
        /// X and Y run from -0.5 to 0.5 across the screen, from its centre, Y down.
        /// </summary>
        public static List<TouchData> GetData(int deviceIndex)
        {
            return new List<TouchData>(touches);
        }

        // At each frame: released touches go, pressed ones are released.
        internal static void NextFrame()
        {
            touches.RemoveAll(t => t.Status == TouchStatus.Up);
            for (int i = 0; i < touches.Count; i++) {
                TouchData t = touches[i];
                t.Status = TouchStatus.Up;
                touches[i] = t;
            }
        }

        internal static void Press(float pixelX, float pixelY)
        {
            touches.Add(new TouchData {
                ID = nextId++,
                Status = TouchStatus.Down,
                X = pixelX / GraphicsContext.ScreenWidth - 0.5f,
                Y = pixelY / GraphicsContext.ScreenHeight - 0.5f
            });
        }
    }
}
