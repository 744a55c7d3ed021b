/*
 * Plays each route feature through the game host by joining worlds, opening the map, clicking,
 * moving, dying and changing settings. It then reads back the raven pins, HUD texts, console log
 * and saved JSON. Joined writes a route file for world 42 when stops are given, then joins as
 * Ragnar and runs one frame. In these tests the screen point (960, 540) is the world origin at one
 * metre per pixel, so (1060, 640) adds (100, 100) and (1060, 440) adds (100, -100). Host.SetUi
 * flags are static, so a test turns each one off again before asserting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GameHost;
using UnityEngine;
using Xunit;

using static RavenRoute.Tests.TestWorld;

namespace RavenRoute.Tests
{
    /// <summary>The route's jobs, each driven through the host as a player would.</summary>
    public class RouteJobTests
    {
        // ---- Job 2: route per world ----

        [Fact]
        public void Job2_RouteIsSavedOnChangeAndKeptPerWorld()
        {
            using var world = Joined();
            OpenMap(world);
            world.Host.Mouse(1060f, 640f);
            world.Host.Press("LeftAlt+Mouse0");

            Assert.Contains("100", File.ReadAllText(RouteFile(world, "42.json")));
            Join(world, 7);
            Assert.Empty(RavenPins());
            Join(world, 42);
            Assert.Equal(new[] { "1. (100, 100)" }, RavenPins());
        }

        /// <summary>
        /// The file is cut off mid-object. The log must name the file in a warning or an error, and
        /// the route starts empty with no arrow. A stop added afterwards is still saved, since
        /// rejoining reads it back.
        /// </summary>
        [Fact]
        public void MalformedRouteFileGivesEmptyRouteAndTheModKeepsWorking()
        {
            using var world = new TestWorld();
            WriteRoute(world, "42.json", "{\"waypoints\":[{\"name\":\"Camp\",");

            List<string> log = CaptureConsole(() => Join(world, 42));

            Assert.Contains(log, l => l.Contains("42.json") && (l.StartsWith("[Warning") || l.StartsWith("[Error")));
            Assert.Empty(RavenPins());
            Assert.Null(Host.ArrowAngle());
            OpenMap(world);
            world.Host.Mouse(1060f, 640f);
            world.Host.Press("LeftAlt+Mouse0");
            Join(world, 42);
            Assert.Equal(new[] { "1. (100, 100)" }, RavenPins());
        }

        /// <summary>
        /// The file is rewritten after leaving, and seeing Mine rather than Camp on return shows
        /// the route is read again from disk.
        /// </summary>
        [Fact]
        public void LeavingTheWorldDropsTheRouteSoReturningRereadsTheFile()
        {
            using var world = Joined(("Camp", 30f, 40f));
            world.Host.Leave();
            world.Host.Frames(1);
            WriteRoute(world, "42.json", Json(("Mine", -10f, 0f)));

            Join(world, 42);

            Assert.Equal(new[] { "1. Mine" }, RavenPins());
        }

        /// <summary>
        /// Turning SaveRoutePerCharacter on switches at once to 42_Ragnar.json, and a new stop is
        /// saved only there. Turning it off brings Camp back from 42.json.
        /// </summary>
        [Fact]
        public void SwitchingSaveRoutePerCharacterReloadsFromTheCharacterFile()
        {
            using var world = Joined(("Camp", 30f, 40f));
            WriteRoute(world, "42_Ragnar.json", Json(("Mine", -10f, 0f)));

            world.Host.Set("Route", "SaveRoutePerCharacter", "true");
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. Mine" }, RavenPins());
            OpenMap(world);
            world.Host.Mouse(1060f, 640f);
            world.Host.Press("LeftAlt+Mouse0");
            Assert.Contains("100", File.ReadAllText(RouteFile(world, "42_Ragnar.json")));
            Assert.DoesNotContain("100", File.ReadAllText(RouteFile(world, "42.json")));

            world.Host.Set("Route", "SaveRoutePerCharacter", "false");
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. Camp" }, RavenPins());
        }

        // ---- Job 3: add waypoints on the open map ----

        [Fact]
        public void Job3_AddWaypointChordOnTheOpenMapAddsAStopAtTheCursor()
        {
            using var world = Joined();
            world.Host.Mouse(1060f, 440f);
            world.Host.Press("LeftAlt+Mouse0");
            world.Host.Frames(1);
            Assert.Empty(RavenPins());

            OpenMap(world);
            world.Host.Press("LeftAlt+Mouse0");
            world.Host.Frames(1);

            Minimap.PinData pin = Assert.Single(Host.Pins);
            Assert.Equal("1. (100, -100)", pin.m_name);
            Assert.Equal(100f, pin.m_pos.x, 2);
            Assert.Equal(-100f, pin.m_pos.z, 2);
        }

        /// <summary>
        /// LeftAlt is the add modifier, yet pressing it together with Map still opens the map.
        /// </summary>
        [Fact]
        public void HoldingTheAddWaypointModifierWithTheMapClosedStillOpensTheMap()
        {
            using var world = Joined();

            world.Host.Press("LeftAlt+ZInput:Map");
            world.Host.Frames(1);

            Assert.True(Minimap.IsOpen());
        }

        /// <summary>
        /// The player stands at (300, 300) and the cursor is over (100, 100), yet the gamepad chord
        /// puts the stop at (0, 0), the map centre.
        /// </summary>
        [Fact]
        public void GamepadChordAddsAStopAtTheMapCentreNotTheCursor()
        {
            using var world = Joined();
            world.Host.Goto(300f, 300f);
            OpenMap(world);
            world.Host.Mouse(1060f, 640f);

            world.Host.Press("JoyLTrigger+JoyButtonA");
            world.Host.Frames(1);

            Assert.Equal(new[] { "1. (0, 0)" }, RavenPins());
        }

        /// <summary>
        /// MaxWaypoints 0 is raised to 1. Of the clicks at x 1060 and x 860 only the first adds a
        /// stop, and the Grave does not count toward the limit. At 25 the limit falls to 10, so
        /// nine of the ten presses add a stop, giving 1 grave + 10 stops = 11 pins.
        /// </summary>
        [Fact]
        public void MaxWaypointsIsClampedToOneToTenAndGravesDoNotCount()
        {
            using var world = Joined();
            world.Host.Set("Route", "MaxWaypoints", "0");
            world.Host.Goto(300f, 300f);
            world.Host.Die(true);
            world.Host.Spawn();
            OpenMap(world);

            foreach (float x in new[] { 1060f, 860f })
            {
                world.Host.Mouse(x, 640f);
                world.Host.Press("LeftAlt+Mouse0");
            }
            world.Host.Frames(1);

            Assert.Equal(new[] { "1. Grave", "2. (100, 100)" }, RavenPins());
            world.Host.Set("Route", "MaxWaypoints", "25");
            for (int i = 0; i < 10; i++) world.Host.Press("LeftAlt+Mouse0");
            world.Host.Frames(1);
            Assert.Equal(11, RavenPins().Length);
        }

        // ---- Job 4: arrival ----

        [Fact]
        public void Job4_ReachingTheActiveStopRemovesItMakesTheNextActiveAndChimes()
        {
            using var world = Joined(("Camp", 30f, 40f), ("Mine", -10f, 0f));

            List<string> log = CaptureConsole(() =>
            {
                world.Host.Goto(26f, 36f);
                world.Host.Frames(1);
            });

            Assert.Equal(new[] { "1. Mine" }, RavenPins());
            Assert.Equal("Mine", world.Text("ActiveName"));
            Assert.Single(log, l => l.StartsWith("[Audio] PlayOneShot") && l.EndsWith("volume=0.60"));
        }

        /// <summary>
        /// A radius of 0 acts as 1 m: standing 1.5 m from Camp is not an arrival, but 0.5 m is.
        /// </summary>
        [Fact]
        public void ArrivalRadiusIsFlooredAtOneMetre()
        {
            using var world = Joined(("Camp", 30f, 40f), ("Mine", -10f, 0f));
            world.Host.Set("Route", "ArrivalRadius", "0");

            world.Host.Goto(31.5f, 40f);
            world.Host.Frames(1);
            Assert.Equal(2, RavenPins().Length);
            world.Host.Goto(30.5f, 40f);
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. Mine" }, RavenPins());
        }

        /// <summary>
        /// Arrival still removes Camp, but no [Audio] line is logged.
        /// </summary>
        [Fact]
        public void NoChimeWhenPlayArrivalSoundIsOff()
        {
            using var world = Joined(("Camp", 30f, 40f), ("Mine", -10f, 0f));
            world.Host.Set("HUD", "PlayArrivalSound", "false");

            List<string> log = CaptureConsole(() =>
            {
                world.Host.Goto(30f, 40f);
                world.Host.Frames(1);
            });

            Assert.Equal(new[] { "1. Mine" }, RavenPins());
            Assert.DoesNotContain(log, l => l.StartsWith("[Audio]"));
        }

        // ---- Job 5: HUD ----

        [Fact]
        public void Job5_HudArrowTurnsWithTheCameraAndShowsDistanceAndName()
        {
            using var world = Joined(("Camp", 100f, 0f));

            Assert.Equal(-90f, Signed(Host.ArrowAngle()!.Value), 0);
            Assert.Equal("100m", world.Text("ActiveDistance"));
            Assert.Equal("Camp", world.Text("ActiveName"));

            world.Host.Look(1f, 0f);
            world.Host.Frames(60);
            Assert.Equal(0f, Signed(Host.ArrowAngle()!.Value), 0);
            world.Host.Goto(40f, 0f);
            world.Host.Frames(1);
            Assert.Equal("60m", world.Text("ActiveDistance"));
        }

        /// <summary>
        /// Stops lie 100 m apart along +Z, so with A active the first upcoming row is B at 200 m
        /// from the player at the origin, not 100 m from A. Two rows show by default, 0 hides them,
        /// and 9 shows only the three stops left.
        /// </summary>
        [Fact]
        public void UpcomingStopsCountLimitsTheQueueRows()
        {
            using var world = Joined(("A", 0f, 100f), ("B", 0f, 200f), ("C", 0f, 300f), ("D", 0f, 400f));

            Assert.Equal(new[] { "B", "C" }, UpcomingNames());
            Assert.Equal("200m", world.Text("UpcomingRow_0/Distance"));
            world.Host.Set("HUD", "UpcomingStopsCount", "0");
            world.Host.Frames(1);
            Assert.Empty(UpcomingNames());
            world.Host.Set("HUD", "UpcomingStopsCount", "9");
            world.Host.Frames(1);
            Assert.Equal(new[] { "B", "C", "D" }, UpcomingNames());
        }

        /// <summary>
        /// Each screen flag is turned off before asserting, so a failure leaves no static UI state
        /// behind, and the screen name becomes the failure message. After that, an open map, death
        /// and arrival at the last stop each hide the HUD. OpenMap toggles, so its second call
        /// closes the map.
        /// </summary>
        [Fact]
        public void HudHidesWhileDeadOnTheMapBehindScreensAndOnceTheRouteIsDone()
        {
            using var world = Joined(("Camp", 30f, 40f));
            string[] screens = { "inventory", "menu", "store", "textinput", "textviewer", "console", "chat", "hidehud", "build", "radial", "cutscene", "teleport" };
            foreach (string screen in screens)
            {
                Host.SetUi(screen, true);
                world.Host.Frames(1);
                bool hidden = Host.ArrowAngle() == null && world.Text("ActiveName") == null;
                Host.SetUi(screen, false);
                world.Host.Frames(1);
                Assert.True(hidden, screen);
                Assert.Equal("Camp", world.Text("ActiveName"));
            }

            OpenMap(world);
            Assert.Null(world.Text("ActiveName"));
            OpenMap(world);
            Assert.Equal("Camp", world.Text("ActiveName"));
            world.Host.Die(false);
            world.Host.Frames(1);
            Assert.Null(Host.ArrowAngle());
            world.Host.Spawn();
            world.Host.Frames(1);
            Assert.NotNull(Host.ArrowAngle());
            world.Host.Goto(30f, 40f);
            world.Host.Frames(1);
            Assert.Null(Host.ArrowAngle());
            Assert.Null(world.Text("ActiveName"));
        }

        /// <summary>
        /// Each HUD setting takes effect on the next frame, and the distance returns as Camp's 50 m
        /// from the origin.
        /// </summary>
        [Fact]
        public void HudSettingsApplyLive()
        {
            using var world = Joined(("Camp", 30f, 40f));

            world.Host.Set("HUD", "ShowDistance", "false");
            world.Host.Frames(1);
            Assert.Null(world.Text("ActiveDistance"));
            Assert.Equal("Camp", world.Text("ActiveName"));
            world.Host.Set("HUD", "ShowPointer", "false");
            world.Host.Frames(1);
            Assert.Null(Host.ArrowAngle());
            world.Host.Set("HUD", "ShowDistance", "true");
            world.Host.Frames(1);
            Assert.Equal("50m", world.Text("ActiveDistance"));
        }

        // ---- Job 6: map pins ----

        [Fact]
        public void Job6_PinsAreNumberedWithActiveQueuedAndGraveSpritesAndRebuiltOnChange()
        {
            using var world = Joined(("Camp", 30f, 40f), ("Mine", -10f, 0f));
            Minimap.PinData[] pins = RavenPinData();
            Sprite active = pins[0].m_icon, queued = pins[1].m_icon;
            Assert.NotNull(active);
            Assert.NotNull(queued);
            Assert.NotSame(active, queued);

            world.Host.Goto(200f, 200f);
            world.Host.Die(true);
            world.Host.Frames(1);

            pins = RavenPinData();
            Assert.Equal(new[] { "1. Grave", "2. Camp", "3. Mine" }, pins.Select(p => p.m_name));
            Assert.NotNull(pins[0].m_icon);
            Assert.NotSame(active, pins[0].m_icon);
            Assert.NotSame(queued, pins[0].m_icon);
            Assert.Same(queued, pins[1].m_icon);
            Assert.Same(queued, pins[2].m_icon);
        }

        /// <summary>
        /// The first right click, over the raven stop at (100, 100), leaves it in place. The
        /// second, over Home at (-200, 0), removes that game pin.
        /// </summary>
        [Fact]
        public void RightClickOnTheMapRemovesGamePinsButNotRavenPins()
        {
            using var world = Joined(("Camp", 100f, 100f));
            Minimap.PinData home = GamePin(-200f, 0f);
            OpenMap(world);

            world.Host.Mouse(1060f, 640f);
            world.Host.Press("Mouse1");
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. Camp" }, RavenPins());
            world.Host.Mouse(760f, 540f);
            world.Host.Press("Mouse1");
            world.Host.Frames(1);
            Assert.DoesNotContain(home, Host.Pins);
            Assert.Equal(new[] { "1. Camp" }, RavenPins());
        }

        // ---- Job 7: map panel by mouse ----

        [Fact]
        public void Job7_DrawerExpandsListsStopsAndEditsThemByMouse()
        {
            using var world = Joined(("Camp", 30f, 40f), ("Mine", -10f, 0f));
            OpenMap(world);
            Assert.Equal("ROUTES (2)", world.Text("Title"));

            Assert.True(world.Host.Click("DrawerToggleButton"));
            Assert.Equal("RAVENROUTE (2)", world.Text("Title"));
            Assert.Equal("50m", world.Text("WaypointRow_0/Distance"));
            Assert.Equal("10m", world.Text("WaypointRow_1/Distance"));
            Assert.Equal(new[] { "▲", "▼", "X" }, new[] { "MoveUp", "MoveDown", "Delete" }.Select(b => world.Text("WaypointRow_1/" + b + "/Label")));

            world.Host.Goto(30f, 0f);
            world.Host.Frames(1);
            Assert.Equal("40m", world.Text("WaypointRow_0/Distance"));

            Assert.True(world.Host.Click("WaypointRow_1/MoveUp"));
            Assert.Equal(new[] { "1. Mine", "2. Camp" }, RavenPins());
            Assert.True(world.Host.Click("WaypointRow_1/Delete"));
            Assert.Equal("RAVENROUTE (1)", world.Text("Title"));
            Assert.Equal(new[] { "1. Mine" }, RavenPins());
            Assert.True(world.Host.Click("ClearAllButton"));
            Assert.Equal("RAVENROUTE (0)", world.Text("Title"));
            Assert.Empty(RavenPins());
        }

        /// <summary>
        /// The 30 frames between the first two clicks exceed the double-click window, so nothing
        /// changes. The third click follows the second at once and counts, so C moves to the front,
        /// giving C A B.
        /// </summary>
        [Fact]
        public void TwoRowClicksWithinTheDoubleClickWindowMakeThatStopActive()
        {
            using var world = Joined(("A", 0f, 100f), ("B", 0f, 200f), ("C", 0f, 300f));
            OpenMap(world);
            world.Host.Click("DrawerToggleButton");

            world.Host.Click("WaypointRow_2");
            world.Host.Frames(30);
            world.Host.Click("WaypointRow_2");
            Assert.Equal("1. A", RavenPins()[0]);
            world.Host.Click("WaypointRow_2");
            Assert.Equal(new[] { "1. C", "2. A", "3. B" }, RavenPins());
        }

        /// <summary>
        /// Clicking row 1 selects B, and taking focus with Tab keeps that selection, so Delete
        /// removes B instead of row 0.
        /// </summary>
        [Fact]
        public void ARowClickSelectsTheStopThePanelKeysActOn()
        {
            using var world = Joined(("A", 0f, 100f), ("B", 0f, 200f), ("C", 0f, 300f));
            OpenMap(world);
            world.Host.Click("DrawerToggleButton");

            world.Host.Click("WaypointRow_1");
            world.Host.Press("Tab");
            world.Host.Press("Delete");
            world.Host.Frames(1);

            Assert.Equal(new[] { "1. A", "2. C" }, RavenPins());
        }

        /// <summary>
        /// Collapsed, the drawer shows a short hint. Expanded, the hint names the current
        /// add-waypoint binding.
        /// </summary>
        [Fact]
        public void EmptyRouteShowsAHintWithTheAddBinding()
        {
            using var world = Joined();
            OpenMap(world);
            Assert.Equal("No stops", world.Text("EmptyStateText"));

            world.Host.Click("DrawerToggleButton");

            Assert.Equal("No waypoints queued.\\nPress [LAlt + LMB] on the map to add stops.", world.Text("EmptyStateText"));
        }

        /// <summary>
        /// With the panel on its default left side, a click at x 100 is stopped before it reaches
        /// the map, so Home at the origin stays unchecked. A click at the screen centre, over Home,
        /// checks it.
        /// </summary>
        [Fact]
        public void LeftClickOverThePanelDoesNotReachTheMap()
        {
            using var world = Joined();
            Minimap.PinData home = GamePin(0f, 0f);
            OpenMap(world);

            LeftClick(world, 100f, 540f);
            Assert.False(home.m_checked);
            LeftClick(world, 960f, 540f);
            Assert.True(home.m_checked);
        }

        /// <summary>
        /// With PanelSide Right, a click at x 1820 is stopped, and one at x 100 now reaches the map
        /// and checks Home.
        /// </summary>
        [Fact]
        public void PanelSideRightMovesThePanelAndItsClickShield()
        {
            using var world = Joined();
            Minimap.PinData home = GamePin(0f, 0f);
            world.Host.Set("MapPanel", "PanelSide", "Right");
            OpenMap(world);

            LeftClick(world, 1820f, 540f);
            Assert.False(home.m_checked);
            LeftClick(world, 100f, 540f);
            Assert.True(home.m_checked);
        }

        // ---- helpers ----

        private static TestWorld Joined(params (string Name, float X, float Z)[] stops)
        {
            var world = new TestWorld();
            // With no stops no file is written, so the route starts empty.
            if (stops.Length > 0) WriteRoute(world, "42.json", Json(stops));
            Join(world, 42);
            return world;
        }

        private static void Join(TestWorld world, long uid)
        {
            world.Host.Join(uid, "Ragnar");
            // One frame lets the plugin load the route and build its pins and HUD.
            world.Host.Frames(1);
        }

        /// <summary>
        /// For example, ("Camp", 30, 40) gives {"waypoints":[{"name":"Camp","x":30,"z":40}]}.
        /// </summary>
        private static string Json(params (string Name, float X, float Z)[] stops) =>
            "{\"waypoints\":[" + string.Join(",", stops.Select(s => $"{{\"name\":\"{s.Name}\",\"x\":{s.X},\"z\":{s.Z}}}")) + "]}";

        private static void WriteRoute(TestWorld world, string file, string json)
        {
            Directory.CreateDirectory(world.RouteDir);
            File.WriteAllText(Path.Combine(world.RouteDir, file), json);
        }

        private static string RouteFile(TestWorld world, string file) => Path.Combine(world.RouteDir, file);

        private static void OpenMap(TestWorld world)
        {
            // Map toggles, so calling this with the map open closes it.
            world.Host.Press("ZInput:Map");
            world.Host.Frames(1);
        }

        private static void LeftClick(TestWorld world, float x, float y)
        {
            world.Host.Mouse(x, y);
            world.Host.Press("Mouse0");
        }

        /// <summary>
        /// An Icon0 pin named Home, which is a game pin, unlike the route's Icon3 pins.
        /// </summary>
        private static Minimap.PinData GamePin(float x, float z) =>
            Minimap.instance!.AddPin(new Vector3(x, 0f, z), Minimap.PinType.Icon0, "Home", true, false, 0L, default);

        private static Minimap.PinData[] RavenPinData() => Host.Pins.Where(p => p.m_type == Minimap.PinType.Icon3).ToArray();

        /// <summary>
        /// Keeps text lines under an UpcomingRow_ whose path, the part before ": ", ends in /Name,
        /// and returns the text after ": ".
        /// </summary>
        private static string[] UpcomingNames() =>
            Host.VisibleTexts().Where(l => l.Contains("/UpcomingRow_") && l.Split(": ")[0].EndsWith("/Name"))
                .Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();

        /// <summary>
        /// Maps 0–360 degrees onto -180–180, so 270 becomes -90 and angles near 0 compare directly.
        /// </summary>
        private static float Signed(float degrees) => degrees > 180f ? degrees - 360f : degrees;
    }
}
