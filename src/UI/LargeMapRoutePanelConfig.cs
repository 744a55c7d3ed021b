using BepInEx.Configuration;
using RavenRoute.Input;

namespace RavenRoute.UI
{
    /// <summary>
    /// Holds the map panel's BepInEx config entry handles and its input bindings. Every property is
    /// null until something assigns it.
    /// </summary>
    public sealed class LargeMapRoutePanelConfig
    {
        public ConfigEntry<bool> ShowRoutePanel { get; set; }
        public ConfigEntry<bool> ShowMapKeyGuides { get; set; }
        /// <summary>
        /// "Right" (any case) docks the panel on the right; every other value docks it on the left.
        /// </summary>
        public ConfigEntry<string> PanelSide { get; set; }
        public ConfigEntry<float> PanelScale { get; set; }

        public DualInputBinding AddWaypointBinding { get; set; }
        public DualInputBinding FocusPanelBinding { get; set; }
        public DualInputBinding UnfocusPanelBinding { get; set; }
        public DualInputBinding NavigateUpBinding { get; set; }
        public DualInputBinding NavigateDownBinding { get; set; }
        public DualInputBinding JumpToStopBinding { get; set; }
        public DualInputBinding MoveUpBinding { get; set; }
        public DualInputBinding MoveDownBinding { get; set; }
        public DualInputBinding RemoveStopBinding { get; set; }
        public DualInputBinding ClearRouteBinding { get; set; }
    }
}
