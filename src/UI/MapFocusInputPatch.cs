/*
 * Installs Harmony prefixes on Minimap and UIGamePad methods that all consult one decision,
 * ShouldBlockNow, to skip the original or strip its input. Callers hand in two delegates through
 * Bind and can widen a frame-based suppression window with SuppressThroughFrame. Unbind clears
 * both delegates, the window and the polling flag. Apply must run first, because it resolves the
 * reflected methods and the UpdateMap argument position that the prefixes and helpers depend on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using ValheimModShared;

namespace RavenRoute.UI
{
    /// <summary>
    /// Harmony patches that suppress minimap and gamepad UI input while the mod's
    /// panel has focus or while a frame-based suppression window is active.
    /// While blocked, Minimap.Update is skipped (pins are still refreshed when the
    /// map is open), Minimap.UpdateMap receives takeInput = false, and
    /// UIGamePad.Update / UIGamePad.ButtonPressed are skipped.
    /// </summary>
    internal static class MapFocusInputPatch
    {
        /// <summary>
        /// Caller-supplied focus test; while null, only the frame window can block input.
        /// </summary>
        private static Func<bool> _shouldBlockMapInput;
        /// <summary>
        /// Position of the UpdateMap bool argument forced to false; stays -1 until Apply finds one,
        /// which leaves UpdateMapPrefix doing nothing.
        /// </summary>
        private static int _takeInputArgIndex = -1;

        /// <summary>
        /// While true, ShouldBlockNow returns false, overriding both the frame window and the focus
        /// delegate.
        /// </summary>
        public static bool IsModPolling { get; set; }
        /// <summary>
        /// Tested before ShouldBlockNow in MinimapUpdatePrefix, so a true result skips
        /// Minimap.Update even while IsModPolling is set.
        /// </summary>
        private static Func<bool> _onBeforeMinimapUpdate;
        private static MethodInfo _zInputResetButtonMethod;
        private static MethodInfo _updatePinsMethod;
        /// <summary>
        /// Last blocked frame, inclusive; -1 means no window is active.
        /// </summary>
        private static int _suppressThroughFrame = -1;

        public static void Bind(Func<bool> shouldBlockMapInput, Func<bool> onBeforeMinimapUpdate)
        {
            _shouldBlockMapInput = shouldBlockMapInput;
            _onBeforeMinimapUpdate = onBeforeMinimapUpdate;
        }

        public static void Unbind()
        {
            _shouldBlockMapInput = null;
            _onBeforeMinimapUpdate = null;
            _suppressThroughFrame = -1;
            IsModPolling = false;
        }

        /// <summary>
        /// Only ever extends the window: calling with 100 and then 90 keeps 100.
        /// </summary>
        public static void SuppressThroughFrame(int frame)
        {
            if (frame > _suppressThroughFrame)
                _suppressThroughFrame = frame;
        }

        public static void Apply(Harmony harmony, DiagnosticLogger logger)
        {
            // Resolved once and cached.
            _zInputResetButtonMethod = AccessTools.Method(
                typeof(ZInput), "ResetButtonStatus", new[] { typeof(string) });

            // Cached for RefreshMinimapPins; if missing, pin refreshes silently do nothing.
            _updatePinsMethod = AccessTools.Method(typeof(Minimap), "UpdatePins", Type.EmptyTypes);
            logger.Debug("[MapFocusPatch] Minimap.UpdatePins() = " +
                (_updatePinsMethod != null ? "FOUND" : "MISSING"));

            // --- Minimap.Update() ---
            MethodInfo minimapUpdate = AccessTools.Method(typeof(Minimap), "Update", Type.EmptyTypes);
            if (minimapUpdate != null)
            {
                harmony.Patch(
                    original: minimapUpdate,
                    prefix: new HarmonyMethod(typeof(MapFocusInputPatch), nameof(MinimapUpdatePrefix)));
                logger.Debug("[MapFocusPatch] Patched Minimap.Update().");
            }
            else
            {
                logger.Warn("[MapFocusPatch] Could not locate Minimap.Update().");
            }

            // --- Minimap.UpdateMap(bool) ---
            MethodInfo updateMap = AccessTools.Method(typeof(Minimap), "UpdateMap", null, null);
            if (updateMap != null)
            {
                // Scans every parameter: a bool named takeInput replaces any earlier pick,
                // otherwise the first bool is kept. For (bool a, bool takeInput) the index is 1;
                // for (bool a, bool b) it is 0.
                var ps = updateMap.GetParameters();
                _takeInputArgIndex = -1;
                for (int i = 0; i < ps.Length; i++)
                {
                    if (ps[i].ParameterType == typeof(bool))
                    {
                        // Prefer the argument named "takeInput"; otherwise take the first bool.
                        if (string.Equals(ps[i].Name, "takeInput", StringComparison.OrdinalIgnoreCase) ||
                            _takeInputArgIndex < 0)
                            _takeInputArgIndex = i;
                    }
                }
                // With no bool parameter, UpdateMap is left unpatched and nothing is logged.
                if (_takeInputArgIndex >= 0)
                {
                    harmony.Patch(
                        original: updateMap,
                        prefix: new HarmonyMethod(typeof(MapFocusInputPatch), nameof(UpdateMapPrefix)));
                    logger.Debug(
                        $"[MapFocusPatch] Patched Minimap.UpdateMap (takeInputIndex={_takeInputArgIndex}).");
                }
            }

            // --- UIGamePad.Update() and UIGamePad.ButtonPressed() ---
            Type uiGamePad = AccessTools.TypeByName("UIGamePad");
            if (uiGamePad != null)
            {
                MethodInfo gamePadUpdate = AccessTools.Method(uiGamePad, "Update", Type.EmptyTypes);
                if (gamePadUpdate != null)
                {
                    harmony.Patch(
                        original: gamePadUpdate,
                        prefix: new HarmonyMethod(typeof(MapFocusInputPatch), nameof(BlockVoidWhenFocusedPrefix)));
                    logger.Debug("[MapFocusPatch] Patched UIGamePad.Update().");
                }
                MethodInfo gamePadButtonPressed = AccessTools.Method(uiGamePad, "ButtonPressed", Type.EmptyTypes);
                // The return-type check is required because BlockBoolWhenFocusedPrefix writes a
                // bool __result.
                if (gamePadButtonPressed != null && gamePadButtonPressed.ReturnType == typeof(bool))
                {
                    harmony.Patch(
                        original: gamePadButtonPressed,
                        prefix: new HarmonyMethod(typeof(MapFocusInputPatch), nameof(BlockBoolWhenFocusedPrefix)));
                    logger.Debug("[MapFocusPatch] Patched UIGamePad.ButtonPressed().");
                }
            }
            else
            {
                logger.Warn("[MapFocusPatch] Could not locate UIGamePad type.");
            }
        }

        /// <summary>
        /// Calls the non-public UpdatePins through the cached MethodInfo; returns early if the
        /// minimap is null or Apply did not find the method.
        /// </summary>
        public static void RefreshMinimapPins(Minimap minimap)
        {
            if (minimap == null || _updatePinsMethod == null) return;
            try { _updatePinsMethod.Invoke(minimap, null); }
            catch { /* Never surface pin-refresh failures to the player. */ }
        }

        public static void TryResetZInputButton(string buttonName)
        {
            // Needs both the resolved static method and a live ZInput.instance; otherwise the call
            // is skipped.
            if (_zInputResetButtonMethod == null || ZInput.instance == null) return;
            try { _zInputResetButtonMethod.Invoke(null, new object[] { buttonName }); }
            catch { /* Failures are ignored silently. */ }
        }

        /// <summary>
        /// Checks run in order: polling flag, then frame window, then delegate. With the window
        /// ending at frame 500, frame 500 blocks and frame 501 falls through to the delegate.
        /// </summary>
        private static bool ShouldBlockNow()
        {
            if (IsModPolling) return false;
            if (Time.frameCount <= _suppressThroughFrame) return true;
            return _shouldBlockMapInput != null && _shouldBlockMapInput();
        }

        /// <summary>
        /// Returning false skips the original Update. Both branches act the same, but only the
        /// second is subject to IsModPolling.
        /// </summary>
        private static bool MinimapUpdatePrefix(Minimap __instance)
        {
            if (_onBeforeMinimapUpdate != null && _onBeforeMinimapUpdate())
            {
                if (Minimap.IsOpen()) RefreshMinimapPins(__instance);
                return false;
            }

            if (ShouldBlockNow())
            {
                if (Minimap.IsOpen()) RefreshMinimapPins(__instance);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Harmony's __args array lets the prefix overwrite the argument before the original runs.
        /// Because the prefix returns void, the original always runs, just without input while
        /// blocked.
        /// </summary>
        private static void UpdateMapPrefix(object[] __args)
        {
            if (!ShouldBlockNow()) return;
            if (_takeInputArgIndex >= 0 && _takeInputArgIndex < __args.Length)
                __args[_takeInputArgIndex] = false;
        }

        /// <summary>
        /// Used for the void UIGamePad.Update; returning false skips it for that frame.
        /// </summary>
        private static bool BlockVoidWhenFocusedPrefix()
        {
            return !ShouldBlockNow();
        }

        /// <summary>
        /// When the original is skipped, the caller receives __result, so ButtonPressed reports
        /// false while blocked.
        /// </summary>
        private static bool BlockBoolWhenFocusedPrefix(ref bool __result)
        {
            if (!ShouldBlockNow()) return true;
            __result = false;
            return false;
        }
    }
}
