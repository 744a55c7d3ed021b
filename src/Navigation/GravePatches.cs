using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace RavenRoute.Navigation
{
    /// <summary>
    /// Harmony patches that watch for local player death + tombstone spawn/retrieval events and forward
    /// them to <see cref="RouteController"/> so route state stays synchronised with the game world.
    /// Each patch is a nested static class carrying a HarmonyPatch attribute for its target method.
    /// </summary>
    internal static class GravePatches
    {
        private static RouteController? _routeController;
        private static ValheimModShared.DiagnosticLogger? _logger;
        private static Func<bool> _isModEnabled = null!;

        /// <summary>
        /// The IsOwner lookup runs once, and its result is cached whether found or missing. Unbind
        /// does not reset it.
        /// </summary>
        private static bool _tombstoneProbed = false;
        private static MethodInfo? _tombstoneIsOwnerMethod = null;

        // Per-death state used to detect whether the player actually spawned a tombstone
        // between Player.OnDeath starting and returning.
        private static bool _tombstoneSpawnedDuringDeath = false;

        public static void Bind(RouteController routeController, ValheimModShared.DiagnosticLogger logger, Func<bool> isModEnabled)
        {
            _routeController = routeController;
            _logger = logger;
            _isModEnabled = isModEnabled;
        }

        public static void Unbind()
        {
            _routeController = null;
            _logger = null;
            _isModEnabled = null!;
            // Clears per-death state so a rebind starts without a pending tombstone flag.
            _tombstoneSpawnedDuringDeath = false;
        }

        // -----------------------------------------------------------------------
        // Helpers
        // -----------------------------------------------------------------------
        private static bool IsLocalPlayersTombstone(TombStone tombStone, bool fallbackWhenMissing)
        {
            if (!_tombstoneProbed)
            {
                _tombstoneProbed = true;
                _tombstoneIsOwnerMethod = AccessTools.Method(typeof(TombStone), "IsOwner", Type.EmptyTypes);
                _logger?.Debug($"TombStone reflection probe | IsOwner={(_tombstoneIsOwnerMethod != null ? "FOUND" : "MISSING")}");
            }

            if (_tombstoneIsOwnerMethod != null)
            {
                try
                {
                    // A non-bool result falls through to the fallback.
                    object? result = _tombstoneIsOwnerMethod.Invoke(tombStone, null);
                    if (result is bool ownerResult)
                    {
                        return ownerResult;
                    }
                }
                catch (Exception ex)
                {
                    _logger?.Warn($"TombStone.IsOwner() invocation failed: {ex.Message}");
                }
            }

            // Fallback when the IsOwner method is missing or gives no usable result.
            return fallbackWhenMissing;
        }

        // -----------------------------------------------------------------------
        // Patches
        // -----------------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class PlayerOnDeathPatch
        {
            // Marks the start of a local player death so the Postfix can check for a tombstone.
            private static void Prefix(Player __instance, out bool __state)
            {
                // Harmony hands this value to the Postfix of the same call. With false, the
                // Postfix does nothing.
                __state = false;

                if (_routeController == null || _isModEnabled == null || !_isModEnabled())
                {
                    return;
                }

                // Only the local player's death opens a tracking window.
                if (__instance != null && __instance == Player.m_localPlayer)
                {
                    // Cleared at the start so a Setup from an earlier, unrelated tombstone cannot
                    // count for this death.
                    _tombstoneSpawnedDuringDeath = false;
                    __state = true;
                }
            }

            // If TombStone.Setup has not fired by the time OnDeath returns, the death is
            // treated as tombstone-less.
            private static void Postfix(Player __instance, bool __state)
            {
                // Enabled state is not checked again. A death that began while the mod was enabled
                // is finished here, but Unbind still stops it.
                if (!__state || _routeController == null || __instance == null)
                {
                    return;
                }

                // This holds only when TombStone.Setup runs before OnDeath returns. The player's
                // position is used because there is no tombstone position.
                if (!_tombstoneSpawnedDuringDeath)
                {
                    _logger?.Debug("[GravePatches] Local player died without spawning a tombstone.");
                    _routeController.HandleDeathWithoutTombstone(__instance.transform.position);
                }
                // Reset so no flag carries over between deaths.
                _tombstoneSpawnedDuringDeath = false;
            }
        }

        [HarmonyPatch(typeof(TombStone), "Setup")]
        private static class TombStoneSetupPatch
        {
            private static void Postfix(TombStone __instance)
            {
                if (_routeController == null || _isModEnabled == null || !_isModEnabled() || __instance == null)
                {
                    return;
                }

                // Unknown ownership counts as someone else's. With IsOwner unresolved, no
                // tombstone is reported, and every local death then counts as tombstone-less.
                if (!IsLocalPlayersTombstone(__instance, fallbackWhenMissing: false))
                {
                    return;
                }

                // Tells the OnDeath Postfix that this death produced a tombstone.
                _tombstoneSpawnedDuringDeath = true;
                _routeController.HandleLocalPlayerDeath(__instance.transform.position);
            }
        }

        [HarmonyPatch(typeof(TombStone), "OnTakeAllSuccess")]
        private static class TombStoneOnTakeAllSuccessPatch
        {
            private static void Postfix(TombStone __instance)
            {
                if (_routeController == null || _isModEnabled == null || !_isModEnabled() || __instance == null)
                {
                    return;
                }

                // Unknown ownership counts as the player's own. With IsOwner unresolved, any
                // emptied tombstone is reported as retrieved.
                if (!IsLocalPlayersTombstone(__instance, fallbackWhenMissing: true))
                {
                    return;
                }

                _routeController.HandleOwnTombstoneRetrieved(__instance.transform.position);
            }
        }
    }
}
