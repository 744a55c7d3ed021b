/*
 * Drives the mod through the game host the way a player would: pressing keys and buttons, moving,
 * dying and looting. It then checks the numbered route pins, the visible texts and the saved route
 * file. Each test builds its own TestWorld through Join, which may write a route file before
 * Ragnar enters and runs one frame. Some tests change static state, such as
 * ZInput.m_gamepadActive, the chat UI flag or private GravePatches fields, and always put it back
 * in a finally block so later tests start from the defaults. Private members of the game and the
 * mod are reached by reflection using the Private flags.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using GameHost;
using RavenRoute.Navigation;
using Xunit;
using Vector3 = UnityEngine.Vector3;
using static RavenRoute.Tests.TestWorld;

namespace RavenRoute.Tests
{
    /// <summary>Jobs 8 to 13: the map panel by keys, the key guides, graves, the master switch, bindings, route calls.</summary>
    public class PanelAndGraveJobTests
    {
        /// <summary>
        /// Covers both instance and static non-public members, so one set of flags finds
        /// GravePatches' static fields, the plugin's _routeController field and the private methods
        /// of TombStone and Minimap.
        /// </summary>
        private const BindingFlags Private = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;

        // ─── Job 8: the map panel by keyboard and gamepad ───────────────────

        [Fact]
        public void KeyboardDrivesTheFocusedPanelAndEscapeLeavesFocusBeforeClosingTheMap()
        {
            using var world = Join(Route("A", "B", "C", "D"));
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Press("Tab");
            // A Map press while the panel holds focus must leave the map open, as the next assert
            // shows.
            host.Press("ZInput:Map");
            Assert.True(Minimap.IsOpen());

            host.Press("DownArrow");
            host.Press("Return");
            Assert.Equal(new[] { "1. B", "2. A", "3. C", "4. D" }, RavenPins());
            host.Press("DownArrow");
            host.Press("DownArrow");
            host.Press("PageUp"); // C up to row 1, selection follows
            host.Press("DownArrow");
            host.Press("PageDown"); // A down to the last row
            Assert.Equal(new[] { "1. B", "2. C", "3. D", "4. A" }, RavenPins());
            host.Press("Delete");
            Assert.Equal(new[] { "1. B", "2. C", "3. D" }, RavenPins());
            host.Press("LeftShift+Delete"); // clear wins over Delete's remove
            Assert.Empty(RavenPins());

            host.Press("Escape"); // leaving focus works on an empty route too
            Assert.True(Minimap.IsOpen());
            host.Press("Escape");
            Assert.False(Minimap.IsOpen());
        }

        /// <summary>
        /// Same flow as the keyboard test. RS takes focus, D-Pad down selects B and A makes it
        /// active. The first B releases focus and the second closes the map.
        /// </summary>
        [Fact]
        public void GamepadButtonsDriveThePanelAndBLeavesFocusBeforeClosingTheMap()
        {
            using var world = Join(Route("A", "B"));
            Host host = world.Host;
            ZInput.m_gamepadActive = true;
            try
            {
                host.Press("ZInput:Map");
                host.Press("JoyRStick");
                host.Press("JoyDPadDown");
                host.Press("JoyButtonA");
                Assert.Equal(new[] { "1. B", "2. A" }, RavenPins());
                host.Press("JoyButtonB");
                Assert.True(Minimap.IsOpen());
                host.Press("JoyButtonB");
                Assert.False(Minimap.IsOpen());
            }
            finally
            {
                ZInput.m_gamepadActive = false;
            }
        }

        /// <summary>
        /// While focused, LT + A acts as the panel's Set Active on the selected B, not as Add
        /// Waypoint. Once B releases focus, the same chord adds a stop at the map centre, shown as
        /// (0, 0). After Clear is rebound to LeftShift+UpArrow, the whole route empties instead of
        /// the selection moving, so the clear chord is tested before UpArrow's navigation.
        /// </summary>
        [Fact]
        public void FocusedPanelChecksClearBeforeNavigateAndOwnsButtonsSharedWithAddWaypoint()
        {
            using var world = Join(Route("A", "B"));
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Press("JoyRStick");
            host.Press("JoyDPadDown");
            host.Press("JoyLTrigger+JoyButtonA");
            Assert.Equal(new[] { "1. B", "2. A" }, RavenPins());

            host.Press("JoyButtonB");
            host.Press("JoyLTrigger+JoyButtonA");
            Assert.Equal(new[] { "1. B", "2. A", "3. (0, 0)" }, RavenPins());

            host.Set("MapPanel", "ClearRouteKeyboard", "LeftShift+UpArrow");
            host.Press("Tab");
            host.Press("DownArrow");
            host.Press("LeftShift+UpArrow");
            Assert.Empty(RavenPins());
        }

        /// <summary>
        /// Selection is clamped to the route: UpArrow on row 0 stays there, and Return and PageUp
        /// on row 0 change nothing. Four DownArrows on three rows stop at row 2 (C), and PageDown
        /// on the last row does nothing. Return then moves C to the front, giving C A B.
        /// </summary>
        [Fact]
        public void SelectionStaysWithinTheRouteAndRowZeroCannotBeMadeActive()
        {
            using var world = Join(Route("A", "B", "C"));
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Press("Tab");
            host.Press("UpArrow");
            host.Press("Return");
            host.Press("PageUp");
            Assert.Equal(new[] { "1. A", "2. B", "3. C" }, RavenPins());

            for (int i = 0; i < 4; i++) host.Press("DownArrow");
            host.Press("PageDown");
            host.Press("Return");
            Assert.Equal(new[] { "1. C", "2. A", "3. B" }, RavenPins());
        }

        /// <summary>
        /// With the chat UI up, as while text is typed, Delete and Escape are both ignored. Once it
        /// is cleared, Delete acts on the default selection, row 0, and removes A.
        /// </summary>
        [Fact]
        public void PanelKeysWaitWhileTextIsTyped()
        {
            using var world = Join(Route("A", "B"));
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Press("Tab");
            Host.SetUi("chat", true);
            try
            {
                host.Press("Delete");
                host.Press("Escape");
                Assert.Equal(new[] { "1. A", "2. B" }, RavenPins());
                Assert.True(Minimap.IsOpen());
            }
            finally
            {
                Host.SetUi("chat", false);
            }

            host.Press("Delete");
            Assert.Equal(new[] { "1. B" }, RavenPins());
        }

        /// <summary>
        /// With an empty route, pressing Tab and Map in one frame releases focus but leaves the map
        /// open. The Map press on the next frame closes it, so the hold lasts that frame only.
        /// </summary>
        [Fact]
        public void ReleasingFocusHoldsOffTheMapForThatFrameOnly()
        {
            using var world = Join(null);
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Press("Tab");
            host.Press("Tab+ZInput:Map");
            Assert.True(Minimap.IsOpen());
            host.Press("ZInput:Map");
            Assert.False(Minimap.IsOpen());
        }

        [Fact]
        public void WhileFocusedTheMapTakesNoClicksAndTheGamepadUiIsIdle()
        {
            using var world = Join(null);
            Host host = world.Host;
            Minimap.PinData camp = Minimap.instance.AddPin(new Vector3(100f, 0f, 100f), Minimap.PinType.Icon0, "Camp", true, false, 0L, default);
            UIGamePad pad = UnityEngine.Object.FindObjectsOfType<UIGamePad>().Single();
            // The cursor at (1060, 640) lies over Camp at world (100, 100), the spot where the
            // add-waypoint tests place their stop.
            host.Mouse(1060f, 640f);
            host.Press("ZInput:Map");
            host.Press("Tab");
            // One frame first lets focus take effect. m_updates counts UIGamePad updates, and two
            // more focused frames must leave it unchanged.
            host.Frames(1);
            int updates = pad.m_updates;
            host.Frames(2);
            Assert.Equal(updates, pad.m_updates);
            // A direct UpdateMap call with the left button down must not check the pin under the
            // cursor while the panel is focused.
            ClickMapThroughUpdateMap();
            Assert.False(camp.m_checked);

            // After Escape, the gamepad UI counts updates again and the same click checks Camp.
            host.Press("Escape");
            host.Frames(1);
            Assert.True(pad.m_updates > updates);
            ClickMapThroughUpdateMap();
            Assert.True(camp.m_checked);
        }

        // ─── Job 9: the key guide bar ───────────────────────────────────────

        [Fact]
        public void KeyGuideBarShowsTheActiveDevicesHintsForTheFocusState()
        {
            using var world = Join(null);
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Frames(1);
            Assert.Equal(new[] { "LAlt + LMB", "Add Waypoint", "Tab", "Route Drawer" }, Prompts());
            try
            {
                ZInput.m_gamepadActive = true;
                host.Frames(1);
                Assert.Equal(new[] { "LT + A", "Add Waypoint", "RS", "Route Drawer" }, Prompts());
                host.Press("JoyRStick");
                host.Frames(1);
                Assert.Equal(new[] { "D-Pad ↑/D-Pad ↓", "Select", "A", "Set Active", "LB/RB", "Reorder", "X", "Remove", "Y", "Clear" }, Prompts());
            }
            finally
            {
                ZInput.m_gamepadActive = false;
            }

            host.Frames(1);
            Assert.Equal(new[] { "↑/↓", "Select", "Enter", "Set Active", "PageUp/PageDown", "Reorder", "Del", "Remove", "LShift + Del", "Clear" }, Prompts());
            host.Set("MapPanel", "ShowMapKeyGuides", "false");
            host.Frames(1);
            Assert.Empty(Prompts());
        }

        /// <summary>
        /// With ShowRoutePanel off, Tab takes no focus and no Title text exists, so the next Map
        /// press closes the map instead of being held for the panel.
        /// </summary>
        [Fact]
        public void WithoutTheRoutePanelTheFocusKeyIsNeitherHintedNorHonoured()
        {
            using var world = Join(Route("A"));
            Host host = world.Host;
            host.Set("MapPanel", "ShowRoutePanel", "false");
            host.Press("ZInput:Map");
            host.Press("Tab");
            host.Frames(1);
            Assert.Equal(new[] { "LAlt + LMB", "Add Waypoint" }, Prompts());
            Assert.Null(world.Text("Title"));
            host.Press("ZInput:Map");
            Assert.False(Minimap.IsOpen());
        }

        // ─── Job 10: graves ─────────────────────────────────────────────────

        [Fact]
        public void OwnDeathPutsAGraveFirstAndTakingAllClearsTheNearestGraveAndDeathPin()
        {
            using var world = Join(Route("Camp"));
            Host host = world.Host;
            host.Goto(0f, 200f);
            host.Die(true);
            host.Spawn();
            host.Goto(0f, 400f);
            host.Die(true);
            host.Spawn();
            host.Frames(1);
            Assert.Equal(new[] { "1. Grave", "2. Grave", "3. Camp" }, RavenPins());

            Assert.True(host.Loot());
            host.Frames(1);
            Assert.Equal(new[] { "1. Grave", "2. Camp" }, RavenPins());
            Assert.Equal(400f, PinsOf(Minimap.PinType.Icon3)[0].m_pos.z);
            Assert.Equal(new[] { 400f }, PinsOf(Minimap.PinType.Death).Select(p => p.m_pos.z));
        }

        /// <summary>
        /// The host adds a death pin where the player dies, here at z 200, beside the older one at
        /// z 500. With RemoveDeathPinOnEmptyDeath at its default, a death without a tombstone
        /// removes the nearer pin, the new one at 200, and adds no grave. With the setting off,
        /// both pins stay.
        /// </summary>
        [Fact]
        public void DeathWithoutTombstoneRemovesTheNearestDeathPinOnlyWhileThatIsOn()
        {
            using var world = Join(null);
            Host host = world.Host;
            Minimap.instance.AddPin(new Vector3(0f, 0f, 500f), Minimap.PinType.Death, "$hud_mapday", true, false, 0L, default);
            host.Goto(0f, 200f);
            host.Die(false);
            host.Frames(1);
            Assert.Equal(new[] { 500f }, PinsOf(Minimap.PinType.Death).Select(p => p.m_pos.z));
            Assert.Empty(RavenPins());

            host.Spawn();
            host.Set("Route", "RemoveDeathPinOnEmptyDeath", "false");
            host.Goto(0f, 200f);
            host.Die(false);
            host.Frames(1);
            Assert.Equal(new[] { 500f, 200f }, PinsOf(Minimap.PinType.Death).Select(p => p.m_pos.z));
        }

        /// <summary>
        /// Bjorn's tombstone 5 m from the own one adds no second grave, and emptying it leaves the
        /// grave and the death pin. Only looting the own tombstone clears both.
        /// </summary>
        [Fact]
        public void AnotherPlayersTombstoneNeitherAddsNorClearsAGrave()
        {
            using var world = Join(null);
            Host host = world.Host;
            host.Goto(0f, 200f);
            host.Die(true);
            host.Spawn();
            TombStone other = OtherTombstone(0f, 205f);
            host.Frames(1);
            Assert.Equal(new[] { "1. Grave" }, RavenPins());

            TakeAll(host, other);
            Assert.Equal(new[] { "1. Grave" }, RavenPins());
            Assert.Single(PinsOf(Minimap.PinType.Death));

            Assert.True(host.Loot());
            host.Frames(1);
            Assert.Empty(RavenPins());
            Assert.Empty(PinsOf(Minimap.PinType.Death));
        }

        [Fact]
        public void WithoutIsOwnerANewTombstoneCountsAsAnothersButAnEmptiedOneAsOwn()
        {
            using var world = Join("{\"name\":\"Grave\",\"x\":0,\"z\":300,\"isGrave\":true}");
            Host host = world.Host;
            // The GravePatches statics outlive the test, so their old values are kept here and
            // restored in finally.
            Type patches = typeof(RavenRoutePlugin).Assembly.GetType("RavenRoute.Navigation.GravePatches");
            FieldInfo probed = patches.GetField("_tombstoneProbed", Private);
            FieldInfo isOwner = patches.GetField("_tombstoneIsOwnerMethod", Private);
            object wasProbed = probed.GetValue(null), wasIsOwner = isOwner.GetValue(null);
            // With _tombstoneProbed true and _tombstoneIsOwnerMethod null, a fresh own tombstone
            // no longer adds a grave, as the assert below shows.
            probed.SetValue(null, true);
            isOwner.SetValue(null, null);
            try
            {
                host.Goto(0f, 200f);
                host.Die(true);
                host.Frames(1);
                Assert.Equal(new[] { "1. Grave" }, RavenPins()); // only the saved one: the death counted as tombstone-less
                // No death pin is left either, as for a death without a tombstone.
                Assert.Empty(PinsOf(Minimap.PinType.Death));

                host.Spawn();
                // Emptying Bjorn's tombstone at z 300, the saved grave's spot, clears that grave
                // when there is no IsOwner method.
                TakeAll(host, OtherTombstone(0f, 300f));
                Assert.Empty(RavenPins());
            }
            finally
            {
                probed.SetValue(null, wasProbed);
                isOwner.SetValue(null, wasIsOwner);
            }
        }

        // ─── Job 11: the Enabled switch ─────────────────────────────────────

        [Fact]
        public void EnabledOffHidesEverythingAndTracksNoGraveOnBringsItBack()
        {
            using var world = Join(Route("Camp"));
            Host host = world.Host;
            Assert.Equal("Camp", world.Text("ActiveName"));
            host.Set("General", "Enabled", "false");
            host.Frames(1);
            Assert.Empty(Host.VisibleTexts());
            Assert.Empty(RavenPins());
            host.Set("General", "Enabled", "true");
            host.Frames(1);
            Assert.Equal("Camp", world.Text("ActiveName"));
            Assert.Equal(new[] { "1. Camp" }, RavenPins());

            host.Press("ZInput:Map");
            host.Frames(1);
            Assert.NotEmpty(Prompts());
            host.Set("General", "Enabled", "false");
            host.Frames(1);
            Assert.Empty(Host.VisibleTexts());
            host.Goto(0f, 200f);
            host.Die(true);
            host.Spawn();
            host.Frames(1);
            Assert.Empty(RavenPins());

            host.Set("General", "Enabled", "true");
            host.Frames(1);
            Assert.Equal(new[] { "1. Camp" }, RavenPins());
            Assert.Equal("ROUTES (1)", world.Text("Title"));
            Assert.NotEmpty(Prompts());
        }

        // ─── Job 12: bindings ───────────────────────────────────────────────

        [Fact]
        public void ChangedBindingsApplyAtOnceToInputAndHints()
        {
            using var world = Join(null);
            Host host = world.Host;
            host.Press("ZInput:Map");
            host.Frames(1);
            Assert.Equal("LAlt + LMB", Prompts()[0]);
            host.Set("MapPanel", "AddWaypointKeyboard", "LeftControl+Mouse0");
            host.Set("MapPanel", "FocusPanelKeyboard", "ZInput:Use");
            host.Frames(1);
            Assert.Equal(new[] { "LCtrl + LMB", "Add Waypoint", "Use", "Route Drawer" }, Prompts());

            host.Mouse(1060f, 640f);
            host.Press("LeftAlt+Mouse0");
            Assert.Empty(RavenPins());
            host.Press("LeftControl+Mouse0");
            Assert.Equal(new[] { "1. (100, 100)" }, RavenPins());
            host.Press("ZInput:Use");
            host.Frames(1);
            Assert.Equal("Select", Prompts()[1]);
        }

        /// <summary>
        /// "ZInput:" names no usable action, so the add binding is dropped with a warning that
        /// names it. Its hint pair disappears, and LeftAlt+Mouse0 no longer adds a stop.
        /// </summary>
        [Fact]
        public void ABindingWithNoUsableTokenIsUnboundAndWarned()
        {
            using var world = Join(null);
            Host host = world.Host;
            var log = CaptureConsole(() => host.Set("MapPanel", "AddWaypointKeyboard", "ZInput:"));

            Assert.Contains(log, l => l.StartsWith("[Warning") && l.Contains("AddWaypoint (keyboard/mouse)"));
            host.Press("ZInput:Map");
            host.Frames(1);
            Assert.Equal(new[] { "Tab", "Route Drawer" }, Prompts());
            host.Mouse(1060f, 640f);
            host.Press("LeftAlt+Mouse0");
            Assert.Empty(RavenPins());
        }

        // ─── Job 13: route calls for other code ─────────────────────────────

        [Fact]
        public void OtherCodeEditsTheRouteThroughTheControllerWithinItsRanges()
        {
            using var world = Join(null);
            var route = (RouteController)world.Host.Plugin.GetType().GetField("_routeController", Private).GetValue(world.Host.Plugin);
            route.SetTarget(new Vector3(100f, 0f, 0f), "A");
            route.AppendStop(new Vector3(200f, 0f, 0f), "B");
            route.AppendStop(new Vector3(300f, 0f, 0f), "C");
            Assert.True(route.JumpTo(2));
            Assert.True(route.MoveUp(2));
            Assert.True(route.MoveDown(0));
            Assert.True(route.RemoveAt(1));
            Assert.False(route.RemoveAt(2) || route.RemoveAt(-1) || route.JumpTo(0) || route.JumpTo(2) || route.MoveUp(0) || route.MoveDown(1));
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. B", "2. A" }, RavenPins());
            Assert.Equal(new[] { "B", "A" }, SavedNames(world));

            // SetTarget replaces the whole route rather than adding to it, leaving only D.
            route.SetTarget(new Vector3(50f, 0f, 50f), "D");
            world.Host.Frames(1);
            Assert.Equal(new[] { "1. D" }, RavenPins());
            route.Clear();
            world.Host.Frames(1);
            Assert.Empty(RavenPins());
            // Clear also empties the waypoints saved in the file.
            Assert.Empty(SavedNames(world));
        }

        // ─── Helpers ────────────────────────────────────────────────────────

        /// <summary>Stops named in order, 100 m apart along +X from 100 m.</summary>
        private static string Route(params string[] names) =>
            string.Join(",", names.Select((n, i) => $"{{\"name\":\"{n}\",\"x\":{100 * (i + 1)},\"z\":0}}"));

        /// <summary>A world whose saved route holds the given waypoints, entered by Ragnar at the origin.</summary>
        private static TestWorld Join(string waypoints)
        {
            var world = new TestWorld();
            // A null list writes no file, so the world starts with an empty route.
            if (waypoints != null)
            {
                Directory.CreateDirectory(world.RouteDir);
                File.WriteAllText(Path.Combine(world.RouteDir, "42.json"), "{\"waypoints\":[" + waypoints + "]}");
            }

            world.Host.Join(42, "Ragnar");
            // One frame lets the plugin load the file and draw its pins and HUD before the test
            // acts.
            world.Host.Frames(1);
            return world;
        }

        /// <summary>
        /// The tests read Icon3 as the route's pins and Death as the game's death markers.
        /// </summary>
        private static Minimap.PinData[] PinsOf(Minimap.PinType type) => Host.Pins.Where(p => p.m_type == type).ToArray();

        /// <summary>The key guide bar as key, action, key, action, ...</summary>
        private static string[] Prompts() =>
            Host.VisibleTexts().Where(l => l.Contains("_MapPromptBar/")).Select(l => l.Substring(l.IndexOf(": ") + 2)).ToArray();

        /// <summary>
        /// Reads the waypoint names from 42.json in saved order, to show the route was written to
        /// disk and not only drawn.
        /// </summary>
        private static string[] SavedNames(TestWorld world) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(world.RouteDir, "42.json"))).RootElement
                .GetProperty("waypoints").EnumerateArray().Select(w => w.GetProperty("name").GetString()).ToArray();

        private static TombStone OtherTombstone(float x, float z)
        {
            // The tombstone is set up for Bjorn with id 7, so it belongs to someone other than the
            // joined Ragnar.
            var go = new UnityEngine.GameObject("Bjorn_tombstone");
            go.transform.position = new Vector3(x, 0f, z);
            TombStone tombStone = go.AddComponent<TombStone>();
            tombStone.Setup("Bjorn", 7L);
            return tombStone;
        }

        /// <summary>Takes all from any tombstone, as Host.Loot does from the own one.</summary>
        private static void TakeAll(Host host, TombStone tombStone)
        {
            // OnTakeAllSuccess is private, so it is invoked by reflection with no arguments. The
            // following frame lets the mod react.
            typeof(TombStone).GetMethod("OnTakeAllSuccess", Private).Invoke(tombStone, null);
            host.Frames(1);
        }

        /// <summary>A left click on the open map, fed to Minimap's private UpdateMap(takeInput: true).</summary>
        private static void ClickMapThroughUpdateMap()
        {
            // The button is held only for the single UpdateMap call and released in finally, so no
            // later frame sees it down.
            UnityEngine.Input.SetKey(UnityEngine.KeyCode.Mouse0, true);
            try
            {
                typeof(Minimap).GetMethod("UpdateMap", Private).Invoke(Minimap.instance, new object[] { true });
            }
            finally
            {
                UnityEngine.Input.SetKey(UnityEngine.KeyCode.Mouse0, false);
            }
        }
    }
}
