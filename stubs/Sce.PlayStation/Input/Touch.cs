// Stand-in for the PlayStation Mobile SDK: touches come from the "touch X Y" input lines that
// SystemEvents.CheckEvents takes, one per frame. A touch is Down on its frame, Up on the next, and
// gone on the one after. One finger can be held instead: "down X Y" puts it Down, it is Move on each
// later frame ("move X Y" takes it there), and "up" lifts it, Up for that frame.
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
        private static int heldId = -1;

        /// <summary>
        /// X and Y run from -0.5 to 0.5 across the screen, from its centre, Y down.
        /// </summary>
        public static List<TouchData> GetData(int deviceIndex)
        {
            return new List<TouchData>(touches);
        }

        // At each frame: released touches go, pressed ones are released, the held one moves.
        internal static void NextFrame()
        {
            touches.RemoveAll(t => t.Status == TouchStatus.Up);
            for (int i = 0; i < touches.Count; i++) {
                TouchData t = touches[i];
                t.Status = t.ID == heldId ? TouchStatus.Move : TouchStatus.Up;
                touches[i] = t;
            }
        }

        internal static void Press(float pixelX, float pixelY, bool hold = false)
        {
            if (hold) heldId = nextId;
            touches.Add(new TouchData {
                ID = nextId++,
                Status = TouchStatus.Down,
                X = pixelX / GraphicsContext.ScreenWidth - 0.5f,
                Y = pixelY / GraphicsContext.ScreenHeight - 0.5f
            });
        }

        // The held finger, if any, goes to pixel X,Y.
        internal static void MoveHeld(float pixelX, float pixelY)
        {
            int i = touches.FindIndex(t => t.ID == heldId);
            if (i < 0) return;
            TouchData t = touches[i];
            t.X = pixelX / GraphicsContext.ScreenWidth - 0.5f;
            t.Y = pixelY / GraphicsContext.ScreenHeight - 0.5f;
            touches[i] = t;
        }

        // The held finger, if any, is released where it is.
        internal static void Lift()
        {
            int i = touches.FindIndex(t => t.ID == heldId);
            heldId = -1;
            if (i < 0) return;
            TouchData t = touches[i];
            t.Status = TouchStatus.Up;
            touches[i] = t;
        }
    }
}
