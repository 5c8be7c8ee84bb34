using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Cobalt.Base;
using Henchmen.Lua;
using Sce.PlayStation.Core.Environment;
using Sce.PlayStation.Core.Graphics;

namespace PopBugs.Tests
{
    /// <summary>
    /// A GameState built as AppMain builds it, over a temporary data folder that holds the test's
    /// own scripts; frames run as the main loop runs them, with input lines as the stand-in takes them.
    /// </summary>
    public sealed class GameHarness : IDisposable
    {
        public readonly string Root;
        public readonly GraphicsContext Graphics = new GraphicsContext();
        public readonly GameState Game;
        public readonly List<string> Calls = new List<string>();

        /// <param name="files">Pairs of a path under the data folder and its text.</param>
        public GameHarness(params string[] files)
        {
            Root = Path.Combine(Path.GetTempPath(), "popbugs-" + Guid.NewGuid().ToString("N"));
            for (int i = 0; i < files.Length; i += 2)
                WriteData(files[i], files[i + 1]);
            Directory.CreateDirectory(Path.Combine(Root, "Data"));
            var fs = new FileSystem(
                new FileSystem.MountPoint("/", Path.Combine(Root, "Data") + "/"),
                new FileSystem.MountPoint("~/save", Path.Combine(Root, "Save") + "/"));
            Game = new GameState(fs, Graphics);
            // record(...) lets a script report to the test: each call adds its arguments, joined by spaces.
            Script.Globals["record"] = new UserCallback(l => {
                var parts = new string[l.StackTop];
                for (int i = 0; i < parts.Length; i++)
                    parts[i] = l[i + 1].IsNil ? "nil" : (l[i + 1].ToLString().ToString() ?? l[i + 1].ToBool().ToString().ToLower());
                Calls.Add(string.Join(" ", parts));
                return 0;
            });
        }

        public string DataPath(string path) { return Path.Combine(Root, "Data", path); }

        public void WriteData(string path, string text) { WriteData(path, System.Text.Encoding.UTF8.GetBytes(text)); }

        public void WriteData(string path, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DataPath(path)));
            File.WriteAllBytes(DataPath(path), data);
        }

        public State Script
        {
            get { return (State)typeof(GameState).GetField("script", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game); }
        }

        public GameHarness Start(bool rotate = false)
        {
            Game.RotateView = rotate;
            Game.StartGame();
            return this;
        }

        /// <summary>One frame of the main loop with the given input line.</summary>
        public void Frame(string input = "")
        {
            SystemEvents.HandleInputLine(input);
            Game.Tick();
            Game.Render();
            Graphics.SwapBuffers();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
