/*
 * Runs one join and quit of world 42 end to end. Starting writes RavenRoute.cfg, applies the
 * Harmony patches and draws the saved route, and Quit removes the patches, pins and HUD texts.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace RavenRoute.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void LoaderStartBindsPatchesAndDrawsTheSavedRoute()
        {
            using var world = new TestWorld();
            Directory.CreateDirectory(world.RouteDir);
            File.WriteAllText(Path.Combine(world.RouteDir, "42.json"),
                "{\"waypoints\":[{\"name\":\"Camp\",\"x\":30,\"z\":40},{\"name\":\"Mine\",\"x\":-10,\"z\":0}]}");

            world.Host.Join(42, "Ragnar");
            world.Host.Frames(1);

            Assert.True(File.Exists(Path.Combine(world.ConfigPath, "RavenRoute.cfg")));
            Assert.Equal(new[] { "1. Camp", "2. Mine" }, GameHost.Host.Pins.Select(p => p.m_name));
            // Camp at (30, 40) lies √(30² + 40²) = 50 m from the player at the origin.
            Assert.Equal("50m", world.Text("ActiveDistance"));
            Assert.Equal("Camp", world.Text("ActiveName"));
            Assert.True(HarmonyLib.Harmony.HasAnyPatches(RavenRoutePlugin.PluginGuid));

            world.Host.Quit();
            Assert.False(HarmonyLib.Harmony.HasAnyPatches(RavenRoutePlugin.PluginGuid));
            Assert.Empty(GameHost.Host.Pins);
            Assert.Empty(GameHost.Host.VisibleTexts());
        }
    }
}
