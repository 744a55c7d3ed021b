using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using Xunit;

// The plug-in and the game's stand-ins hold static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RavenRoute.Tests
{
    /// <summary>A host in a config folder of its own, removed with the test.</summary>
    public sealed class TestWorld : IDisposable
    {
        public TestWorld()
        {
            ConfigPath = Path.Combine(Path.GetTempPath(), "ravenroute-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ConfigPath);
            Host = new Host(ConfigPath);
        }

        public string ConfigPath { get; }
        public Host Host { get; }
        public string RouteDir => Path.Combine(ConfigPath, "RavenRoute");

        public string Text(string pathEnd) =>
            Host.VisibleTexts().Where(l => l.Split(": ")[0].EndsWith(pathEnd)).Select(l => l.Substring(l.IndexOf(": ") + 2)).FirstOrDefault();

        /// <summary>The names of the raven pins on the map, in order.</summary>
        public static string[] RavenPins() =>
            Host.Pins.Where(p => p.m_type == Minimap.PinType.Icon3).Select(p => p.m_name).ToArray();

        /// <summary>The lines written to the console (the log and the sound stand-in) while the action runs.</summary>
        public static List<string> CaptureConsole(Action action)
        {
            TextWriter original = System.Console.Out;
            var capture = new StringWriter();
            System.Console.SetOut(capture);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(original);
            }
            return capture.ToString().Split(Environment.NewLine).ToList();
        }

        public void Dispose()
        {
            Host.Dispose();
            Directory.Delete(ConfigPath, true);
        }
    }
}
