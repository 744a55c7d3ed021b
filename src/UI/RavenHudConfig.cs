/*
 * Groups the BepInEx ConfigEntry handles for the route HUD: arrival sound, which elements are
 * shown, position and scale, sizes and spacing, and colors. It holds no logic. Each property is
 * settable and starts null, so whatever creates the entries must assign them before anything reads
 * their Value.
 */
using BepInEx.Configuration;

namespace RavenRoute.UI
{
    public sealed class RavenHudConfig
    {
        public ConfigEntry<bool> PlayArrivalSound { get; set; }
        public ConfigEntry<float> ArrivalSoundVolume { get; set; }
        public ConfigEntry<bool> ShowHud { get; set; }
        public ConfigEntry<bool> ShowPointer { get; set; }
        public ConfigEntry<bool> ShowDistance { get; set; }
        public ConfigEntry<bool> ShowDestinationName { get; set; }
        public ConfigEntry<bool> ShowWaypointIcon { get; set; }
        public ConfigEntry<int> UpcomingStopsCount { get; set; }
        public ConfigEntry<float> HudPositionX { get; set; }
        public ConfigEntry<float> HudPositionY { get; set; }
        public ConfigEntry<float> HudScale { get; set; }
        public ConfigEntry<int> PointerSize { get; set; }
        public ConfigEntry<int> PrimaryFontSize { get; set; }
        public ConfigEntry<int> QueueFontSize { get; set; }
        public ConfigEntry<int> RowSpacing { get; set; }
        public ConfigEntry<int> ColumnSpacing { get; set; }
        /// <summary>
        /// The four color settings and BackdropColor are plain strings. Nothing in this class
        /// checks their format, so any parsing and fallback happen wherever they are read.
        /// </summary>
        public ConfigEntry<string> PointerFillColor { get; set; }
        public ConfigEntry<string> PointerOutlineColor { get; set; }
        public ConfigEntry<string> PrimaryTextColor { get; set; }
        public ConfigEntry<string> QueueTextColor { get; set; }
        public ConfigEntry<bool> ShowHudBackdrop { get; set; }
        public ConfigEntry<string> BackdropColor { get; set; }
    }
}
