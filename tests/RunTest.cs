using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using OnionQOL.Example;
using UnityEngine;
using Xunit;

// The engine and the plug-in keep process-wide statics, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OnionQOL.Tests
{
    /// <summary>The example's run with the plug-in loaded, in a folder of its own.</summary>
    public abstract class RunTest : IDisposable
    {
        protected readonly string Dir = Directory.CreateTempSubdirectory("onionqol").FullName;
        protected readonly GameRun Run;

        protected RunTest()
        {
            Run = GameRun.Start(Dir);
        }

        protected string ConfigFile => Path.Combine(Dir, "BepInEx", "config", "onion.qol.cfg");

        protected string Do(params string[] commands)
        {
            foreach (var command in commands)
                Run.Do(command);
            return Run.Screen();
        }

        // The screen point printed after a label, e.g. "card \"Barn Owl\"" or "icon Flying".
        protected static Vector2 PointOf(string screen, string label)
        {
            var match = Regex.Match(screen, Regex.Escape(label) + @" at \((-?[\d.]+), (-?[\d.]+)\)");
            Assert.True(match.Success, label + " is not on screen:\n" + screen);
            return new Vector2(float.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), float.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
        }

        protected static string At(Vector2 point) => FormattableString.Invariant($"{point.x} {point.y}");

        protected string Click(string button, string screen, string label) => Do(button + " " + At(PointOf(screen, label)));

        /// <summary>A restart: the example as its own process in dir, fed these commands.</summary>
        internal static string RunExample(string dir, params string[] commands)
        {
            var start = new ProcessStartInfo("dotnet", typeof(GameRun).Assembly.Location)
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            using var process = Process.Start(start);
            process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }

        public void Dispose() => Directory.Delete(Dir, true);
    }
}
