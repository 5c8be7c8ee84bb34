using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PopBugs.Tests
{
    /// <summary>The game as the README starts it: /Application links to PopBugs, input on stdin.</summary>
    public class StartTests
    {
        static string Run(string input, out int exitCode, string screenSize = null)
        {
            var psi = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "PopBugs.dll"))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false,
            };
            psi.Environment["PSM_SCREEN_SIZE"] = screenSize;
            using (var p = Process.Start(psi))
            {
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                exitCode = p.ExitCode;
                return output;
            }
        }

        [Fact]
        public void TouchOverABugReachesHandlePinAndShowsItsMarker()
        {
            // The middle bug stands at the field's centre; game.lua shows marker 2 at x 200..240.
            string idle = new string('\n', 12);
            string output = Run("screen\ntouch 480 272" + idle + "screen\ntouch 20 20" + idle + "screen\n", out int exitCode);
            var lines = output.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Triangles 6 texture 1x1 x 200..240 y 20..60", "Triangles 6 texture 1x1 x 200..240 y 20..60" }, lines);
            Assert.Equal(0, exitCode);
        }

        [Fact]
        public void OnA544x960ScreenTheViewTurnsAndATouchOverABugStillReachesHandlePin()
        {
            // Turned, bug 3 (field x 240) is under pixel 272,240; its marker, UI x 300..340, is drawn at y 620..660.
            string output = Run("touch 272 240" + new string('\n', 12) + "screen\n", out int exitCode, "544x960");
            Assert.Equal("Triangles 6 texture 1x1 x 20..60 y 620..660\n", output);
            Assert.Equal(0, exitCode);
        }
    }
}
