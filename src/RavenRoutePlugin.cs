using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RavenRoute.Input;
using RavenRoute.Navigation;
using RavenRoute.UI;
using UnityEngine;
using ValheimModShared;

namespace RavenRoute
{
    /// <summary>
    /// Entry point created by the BepInEx loader. Binds the settings, builds the route controller,
    /// HUD, map pins and map panel, applies the Harmony patches, and drives every part from Update.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class RavenRoutePlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "RavenRoute";
        public const string PluginName = "RavenRoute";
        public const string PluginVersion = "1.0.0";

        private const string GeneralSection = "General";
        private const string RouteSection = "Route";
        private const string HudSection = "HUD";
        private const string PanelSection = "MapPanel";

        /// <summary>The loaded instance, for the static Harmony patches below.</summary>
        private static RavenRoutePlugin? _instance;

        private ConfigEntry<bool> _enabled;
        private DiagnosticLogger _logger;
        private RouteController _routeController;
        private RavenHudRenderer _hud;
        private RavenMapPinManager _pins;
        private LargeMapRoutePanelConfig _panelConfig;
        private LargeMapRoutePanel _panel;
        private MethodInfo? _screenToWorldPoint;
        private Harmony _harmony;
        private bool _disabledApplied;

        private void Awake()
        {
            _enabled = Config.Bind(GeneralSection, "Enabled", true, "Master switch: off hides the HUD, map panel, key guides and raven pins and stops grave tracking.");
            ConfigEntry<bool> debugLogging = Config.Bind(GeneralSection, "DebugLogging", false, "Write detailed diagnostic lines to the log.");
            _logger = new DiagnosticLogger(Logger, debugLogging);

            ConfigEntry<bool> savePerCharacter = Config.Bind(RouteSection, "SaveRoutePerCharacter", false, "Keep a separate route file for each character in a world.");
            var storage = new RouteStorage("RavenRoute", savePerCharacter, _logger);
            _routeController = new RouteController(
                storage,
                _logger,
                savePerCharacter,
                Config.Bind(RouteSection, "ArrivalRadius", 8f, "Distance in metres at which the active stop counts as reached (at least 1)."),
                Config.Bind(RouteSection, "AutoGravePriority", true, "On death, put a Grave stop at the front of the route."),
                Config.Bind(RouteSection, "RemoveDeathPinOnRetrieval", true, "Remove the nearest death pin when you take everything from your tombstone."),
                Config.Bind(RouteSection, "RemoveDeathPinOnEmptyDeath", true, "Remove the nearest death pin when you die without leaving a tombstone."),
                Config.Bind(RouteSection, "MaxWaypoints", 10, "Most user stops in the route (1 to 10); graves do not count."));

            _hud = new RavenHudRenderer(_routeController, BindHudConfig(), _logger);
            _pins = new RavenMapPinManager(_routeController, _logger);
            _panelConfig = BindPanelConfig();
            _panel = new LargeMapRoutePanel(_routeController, _panelConfig, _logger);

            _screenToWorldPoint = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) });
            _logger.Debug($"Minimap reflection probe | ScreenToWorldPoint={(_screenToWorldPoint != null ? "FOUND" : "MISSING")}");

            GravePatches.Bind(_routeController, _logger, () => _enabled.Value);
            MapFocusInputPatch.Bind(() => _enabled.Value && _panel.IsFocused, OnBeforeMinimapUpdate);
            _harmony = new Harmony(PluginGuid);
            MapFocusInputPatch.Apply(_harmony, _logger);
            _harmony.PatchAll(typeof(RavenRoutePlugin).Assembly);
            _instance = this;
            _logger.Info($"{PluginName} {PluginVersion} loaded.");
        }

        private RavenHudConfig BindHudConfig()
        {
            return new RavenHudConfig
            {
                PlayArrivalSound = Config.Bind(HudSection, "PlayArrivalSound", true, "Play a chime when a stop is reached."),
                ArrivalSoundVolume = Config.Bind(HudSection, "ArrivalSoundVolume", 0.6f, "Volume of the arrival chime (0 to 1)."),
                ShowHud = Config.Bind(HudSection, "ShowHud", true, "Show the route HUD."),
                ShowPointer = Config.Bind(HudSection, "ShowPointer", true, "Show the pointer arrow toward the active stop."),
                ShowDistance = Config.Bind(HudSection, "ShowDistance", true, "Show distances."),
                ShowDestinationName = Config.Bind(HudSection, "ShowDestinationName", true, "Show stop names."),
                ShowWaypointIcon = Config.Bind(HudSection, "ShowWaypointIcon", true, "Show the icon beside the active stop."),
                UpcomingStopsCount = Config.Bind(HudSection, "UpcomingStopsCount", 2, "How many stops after the active one to list (0 to 5)."),
                HudPositionX = Config.Bind(HudSection, "HudPositionX", 0.5f, "Horizontal HUD position, 0 (left) to 1 (right)."),
                HudPositionY = Config.Bind(HudSection, "HudPositionY", 0.9f, "Vertical HUD position, 0 (bottom) to 1 (top)."),
                HudScale = Config.Bind(HudSection, "HudScale", 1f, "HUD scale (0.25 to 3)."),
                PointerSize = Config.Bind(HudSection, "PointerSize", 48, "Pointer arrow size in pixels (10 to 128)."),
                PrimaryFontSize = Config.Bind(HudSection, "PrimaryFontSize", 18, "Font size of the active stop (8 to 48)."),
                QueueFontSize = Config.Bind(HudSection, "QueueFontSize", 14, "Font size of the upcoming stops (8 to 36)."),
                RowSpacing = Config.Bind(HudSection, "RowSpacing", 4, "Space between rows (0 to 40)."),
                ColumnSpacing = Config.Bind(HudSection, "ColumnSpacing", 8, "Space between distance and name (0 to 48)."),
                PointerFillColor = Config.Bind(HudSection, "PointerFillColor", "#FFFFFF", "Pointer fill colour, #RRGGBB or #RRGGBBAA."),
                PointerOutlineColor = Config.Bind(HudSection, "PointerOutlineColor", "#E5B84B", "Pointer outline and icon colour, #RRGGBB or #RRGGBBAA."),
                PrimaryTextColor = Config.Bind(HudSection, "PrimaryTextColor", "#FFFFFF", "Colour of the active stop's text, #RRGGBB or #RRGGBBAA."),
                QueueTextColor = Config.Bind(HudSection, "QueueTextColor", "#FFFFFFCC", "Colour of the upcoming stops' text, #RRGGBB or #RRGGBBAA."),
                ShowHudBackdrop = Config.Bind(HudSection, "ShowHudBackdrop", true, "Draw a backdrop behind the HUD."),
                BackdropColor = Config.Bind(HudSection, "BackdropColor", "#14110EB3", "Backdrop colour, #RRGGBB or #RRGGBBAA."),
            };
        }

        private LargeMapRoutePanelConfig BindPanelConfig()
        {
            // ClearRoute and RemoveStop share Delete; the panel checks Clear first.
            return new LargeMapRoutePanelConfig
            {
                ShowRoutePanel = Config.Bind(PanelSection, "ShowRoutePanel", true, "Show the route drawer beside the large map."),
                ShowMapKeyGuides = Config.Bind(PanelSection, "ShowMapKeyGuides", true, "Show the key guide bar under the large map."),
                PanelSide = Config.Bind(PanelSection, "PanelSide", "Left", "Screen side of the route drawer: Left or Right."),
                PanelScale = Config.Bind(PanelSection, "PanelScale", 1f, "Scale of the route drawer and key guides (0.6 to 1.8)."),
                AddWaypointBinding = BindInput("AddWaypoint", "LeftAlt+Mouse0", "JoyLTrigger+JoyButtonA", "add a stop at the cursor (gamepad: the map's centre)"),
                FocusPanelBinding = BindInput("FocusPanel", "Tab", "JoyRStick", "focus or release the route drawer"),
                UnfocusPanelBinding = BindInput("UnfocusPanel", "Escape", "JoyButtonB", "release the route drawer without closing the map"),
                NavigateUpBinding = BindInput("NavigateUp", "UpArrow", "JoyDPadUp", "select the stop above"),
                NavigateDownBinding = BindInput("NavigateDown", "DownArrow", "JoyDPadDown", "select the stop below"),
                JumpToStopBinding = BindInput("JumpToStop", "Return", "JoyButtonA", "make the selected stop active"),
                MoveUpBinding = BindInput("MoveUp", "PageUp", "JoyLBumper", "move the selected stop up"),
                MoveDownBinding = BindInput("MoveDown", "PageDown", "JoyRBumper", "move the selected stop down"),
                RemoveStopBinding = BindInput("RemoveStop", "Delete", "JoyButtonX", "remove the selected stop"),
                ClearRouteBinding = BindInput("ClearRoute", "LeftShift+Delete", "JoyButtonY", "clear the route"),
            };
        }

        private DualInputBinding BindInput(string action, string keyboardMouse, string gamepad, string purpose)
        {
            const string format = "KeyCode names or ZInput buttons joined by '+', e.g. LeftAlt+G or ZInput:Map; None unbinds";
            return new DualInputBinding(
                action,
                Config.Bind(PanelSection, action + "Keyboard", keyboardMouse, $"Keyboard/mouse combo to {purpose} ({format})."),
                Config.Bind(PanelSection, action + "Gamepad", gamepad, $"Gamepad combo to {purpose} ({format})."),
                _logger);
        }

        private void Update()
        {
            if (!_enabled.Value)
            {
                if (!_disabledApplied)
                {
                    _disabledApplied = true;
                    _hud.ForceHide();
                    _panel.ForceHide();
                    // Dispose clears every raven pin. A fresh manager starts dirty, so it draws the
                    // route again once the mod is switched back on.
                    _pins.Dispose();
                    _pins = new RavenMapPinManager(_routeController, _logger);
                }

                return;
            }

            _disabledApplied = false;
            _routeController.Tick();
            _panel.Tick();

            if (Minimap.IsOpen())
            {
                if (_panelConfig.FocusPanelBinding.IsTriggered(out _, out _))
                {
                    _panel.ToggleFocus();
                }
                else if (!_panel.IsFocused && _panelConfig.AddWaypointBinding.IsTriggered(out string device, out _))
                {
                    AddWaypointAtMapPoint(device == "Gamepad");
                }
            }

            _hud.Tick();
            _pins.Tick();
        }

        /// <summary>
        /// Appends a stop at the world point under the mouse, or under the screen centre (where the
        /// map's gamepad crosshair sits) when the gamepad chord fired.
        /// </summary>
        private void AddWaypointAtMapPoint(bool fromGamepad)
        {
            if (_screenToWorldPoint == null || Minimap.instance == null)
            {
                return;
            }

            Vector3 screenPoint = fromGamepad
                ? new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f)
                : UnityEngine.Input.mousePosition;
            var worldPoint = (Vector3)_screenToWorldPoint.Invoke(Minimap.instance, new object[] { screenPoint });
            _routeController.AppendStop(worldPoint);
        }

        /// <summary>
        /// Runs before every Minimap.Update; true skips it. The panel ticks here first, so a press
        /// that it consumed never reaches the map, and on the open map the Add Waypoint chord's
        /// modifiers keep the map from acting on the same click.
        /// </summary>
        private bool OnBeforeMinimapUpdate()
        {
            if (!_enabled.Value)
            {
                return false;
            }

            return _panel.HandlePreMinimapUpdate() || (Minimap.IsOpen() && _panelConfig.AddWaypointBinding.IsSuppressingVanillaAction());
        }

        private void OnDestroy()
        {
            _harmony?.UnpatchAll(PluginGuid);
            GravePatches.Unbind();
            MapFocusInputPatch.Unbind();
            _panel?.Dispose();
            _pins?.Dispose();
            _hud?.Dispose();
            _routeController?.Dispose();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        /// <summary>Left clicks over the route panel belong to the panel, not to the map.</summary>
        [HarmonyPatch(typeof(Minimap), "OnMapLeftClick")]
        private static class MapLeftClickGuardPatch
        {
            private static bool Prefix()
            {
                return _instance == null || !_instance._panel.IsScreenPointOverPanel(UnityEngine.Input.mousePosition);
            }
        }

        /// <summary>The game's own pin removal (e.g. a right click on the map) cannot delete raven pins.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.RemovePin), typeof(Minimap.PinData))]
        private static class ManagedPinGuardPatch
        {
            private static bool Prefix(Minimap.PinData pin)
            {
                return !RavenMapPinManager.IsManagedPin(pin);
            }
        }
    }
}
