// Stand-in for the PlayStation Mobile SDK: system events and input come from standard input, one line
// per frame (see HandleInputLine). The program ends, as the device closes an app, when the input ends.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using Sce.PlayStation.Core.Graphics;
using Sce.PlayStation.Core.Input;

namespace Sce.PlayStation.Core.Environment
{
    public static class SystemEvents
    {
        public delegate void MinimizedEventHandler(object sender, MinimizedEventArgs e);
        public delegate void RestoredEventHandler(object sender, RestoredEventArgs e);

        public static event MinimizedEventHandler OnMinimized;
        public static event RestoredEventHandler OnRestored;

        /// <summary>
        /// Raised at the start of each frame's events; open store requests finish on it.
        /// </summary>
        internal static event Action FrameStarted;

        private static ConcurrentQueue<string> lines;
        private static volatile bool inputEnded;

        /// <summary>
        /// Takes at most one line of standard input, without waiting: no line is a frame with no
        /// event. Once the input has ended and every line is taken, the program exits with code 0.
        /// </summary>
        public static void CheckEvents()
        {
            if (lines == null) {
                lines = new ConcurrentQueue<string>();
                var reader = new Thread(() => {
                    string read;
                    while ((read = Console.In.ReadLine()) != null) lines.Enqueue(read);
                    inputEnded = true;
                });
                reader.IsBackground = true;
                reader.Start();
            }
            string line;
            if (!lines.TryDequeue(out line)) {
                if (inputEnded && lines.IsEmpty) System.Environment.Exit(0);
                line = "";
            }
            HandleInputLine(line);
        }

        /// <summary>
        /// One frame's events, as CheckEvents runs them for one input line: last frame's touches move
        /// on (Down to Up, Up to gone, a held finger to Move), then the line applies. "touch X Y" touches
        /// screen pixel X,Y; "down X Y" holds a finger down there, "move X Y" moves it and "up" lifts it;
        /// "minimize" and "restore" raise OnMinimized and OnRestored; "screen" prints the draws of the
        /// last presented frame to standard output, one line each; an empty or other line does nothing.
        /// </summary>
        public static void HandleInputLine(string line)
        {
            Touch.NextFrame();
            if (FrameStarted != null) FrameStarted();
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (words.Length == 0 ? "" : words[0]) {
            case "touch":
            case "down":
                Touch.Press(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture), words[0] == "down");
                break;
            case "move":
                Touch.MoveHeld(float.Parse(words[1], CultureInfo.InvariantCulture), float.Parse(words[2], CultureInfo.InvariantCulture));
                break;
            case "up":
                Touch.Lift();
                break;
            case "minimize":
                if (OnMinimized != null) OnMinimized(null, new MinimizedEventArgs());
                break;
            case "restore":
                if (OnRestored != null) OnRestored(null, new RestoredEventArgs());
                break;
            case "screen":
                if (GraphicsContext.Current != null) {
                    foreach (DrawRecord draw in GraphicsContext.Current.PresentedDraws) Console.WriteLine(draw);
                }
                break;
            }
        }
    }

    public class MinimizedEventArgs
    {
    }

    public class RestoredEventArgs
    {
    }

    public enum CommonDialogState : uint
    {
        None = 0, Running = 1, Finished = 2
    }

    public enum CommonDialogResult : uint
    {
        OK = 0, Canceled = 1, Aborted = 2, Error = 3
    }
}
