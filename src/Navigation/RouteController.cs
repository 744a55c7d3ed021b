using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ValheimModShared;

namespace RavenRoute.Navigation
{
    /// <summary>
    /// Owns the in-memory waypoint queue, persistence orchestration, arrival logic, and
    /// auto-grave priority behaviour.
    ///
    /// Lifecycle: the queue is loaded when a local <see cref="Player"/> is present in a
    /// <see cref="ZNet"/> world with an assigned world UID, and reloaded whenever the world
    /// or the character changes. When either the player or the network instance disappears,
    /// the session is unloaded and the in-memory queue is cleared.
    ///
    /// Tick() re-reads both <see cref="Player.m_localPlayer"/> and <see cref="ZNet.instance"/>
    /// before doing any queue work, so no stale reference survives a destroyed world.
    /// </summary>
    public sealed class RouteController : IDisposable
    {
        /// <summary>
        /// A grave entry farther than this from the retrieved tombstone stays in the queue. The
        /// death-pin search below uses the same radius.
        /// </summary>
        private const float GraveMatchRadius = 18f; // metres

        private readonly List<Waypoint> _queue = new List<Waypoint>();
        private readonly RouteStorage _storage;
        private readonly DiagnosticLogger _logger;
        private readonly ConfigEntry<bool> _savePerCharacter;
        private readonly ConfigEntry<float> _arrivalRadius;
        private readonly ConfigEntry<bool> _autoGravePriority;
        private readonly ConfigEntry<bool> _removeDeathPinOnRetrieval;
        private readonly ConfigEntry<bool> _removeDeathPinOnEmptyDeath;
        private readonly ConfigEntry<int> _maxWaypoints;

        /// <summary>
        /// The reflection lookup runs once per controller. A missing field is cached as null too,
        /// so the lookup is not retried.
        /// </summary>
        private bool _minimapPinsProbed;
        private FieldInfo? _minimapPinsField;

        private string _activeCharacterName = string.Empty;
        private bool _sessionLoaded;
        private long _activeWorldUid;

        private bool _disposed;

        public RouteController(
            RouteStorage storage,
            DiagnosticLogger logger,
            ConfigEntry<bool> savePerCharacter,
            ConfigEntry<float> arrivalRadius,
            ConfigEntry<bool> autoGravePriority,
            ConfigEntry<bool> removeDeathPinOnRetrieval,
            ConfigEntry<bool> removeDeathPinOnEmptyDeath,
            ConfigEntry<int> maxWaypoints)
        {
            _storage = storage;
            _logger = logger;
            _savePerCharacter = savePerCharacter;
            _arrivalRadius = arrivalRadius;
            _autoGravePriority = autoGravePriority;
            _removeDeathPinOnRetrieval = removeDeathPinOnRetrieval;
            _removeDeathPinOnEmptyDeath = removeDeathPinOnEmptyDeath;
            _maxWaypoints = maxWaypoints;

            _savePerCharacter.SettingChanged += OnStorageScopeChanged;
        }

        /// <summary>Fires whenever the queue mutates or the active character session changes.</summary>
        public event Action? RouteChanged;

        /// <summary>Fires when the player reaches the head of the queue (after removal).</summary>
        public event Action<Waypoint>? WaypointArrived;

        public IReadOnlyList<Waypoint> Queue => _queue;

        public int Count => _queue.Count;

        /// <summary>Returns the head of the queue (the active target), or <c>null</c> when empty.</summary>
        public Waypoint? ActiveTarget => _queue.Count > 0 ? _queue[0] : null;

        public bool IsSessionLoaded => _sessionLoaded;

        /// <summary>
        /// Loads or reloads the queue when a player is present in a world, unloads it when the player
        /// or the network instance is gone, and checks arrival at the head of the queue.
        /// </summary>
        public void Tick()
        {
            // Read current truth first; never rely on cached refs across a world destroy.
            Player? localPlayer = Player.m_localPlayer;
            ZNet? zNet = ZNet.instance;

            // Either reference going null counts as leaving the world. Clearing here means the
            // next entry reloads from disk and does not reuse the old queue.
            if (localPlayer == null || zNet == null)
            {
                // World is gone; flush bookkeeping so a re-entry re-reads the file.
                if (_sessionLoaded)
                {
                    UnloadSession();
                }

                return;
            }

            long worldUid = zNet.GetWorldUID();
            // Zero is treated as "not assigned yet". Loading now would resolve a file path for UID
            // 0.
            if (worldUid == 0)
            {
                // UID is not yet assigned; defer until the next gameplay Update tick.
                return;
            }

            string characterName = ResolveCharacterName(localPlayer);
            // The names are compared ordinally, so a name that differs only by case is a different
            // session and reloads.
            bool sessionChanged = !_sessionLoaded
                || worldUid != _activeWorldUid
                || !string.Equals(characterName, _activeCharacterName, StringComparison.Ordinal);

            if (sessionChanged)
            {
                LoadSession(worldUid, characterName);
            }

            // Arrival is skipped while dead. HandleLocalPlayerDeath puts a grave entry at the
            // death spot, where the body still is, so checking now would consume that entry at
            // once.
            if (_queue.Count == 0 || localPlayer.IsDead())
            {
                return;
            }

            CheckArrival(localPlayer.transform.position);
        }

        /// <summary>
        /// Handles a player death for which no grave/tombstone was created: removes the nearest
        /// vanilla death pin when RemoveDeathPinOnEmptyDeath is enabled.
        /// </summary>
        public void HandleDeathWithoutTombstone(Vector3 deathPos)
        {
            if (!_removeDeathPinOnEmptyDeath.Value)
            {
                _logger.Debug("[Route] Player died without tombstone, but RemoveDeathPinOnEmptyDeath is disabled.");
                return;
            }

            TryRemoveNearestDeathPin(deathPos);
        }

        public void SetTarget(Vector3 worldPos, string? name = null)
        {
            // This replaces the whole queue, including any grave entries.
            Waypoint beacon = new Waypoint(worldPos.x, worldPos.z, name);
            _queue.Clear();
            _queue.Add(beacon);
            _logger.Info($"[Route] SetTarget -> {beacon} (Queue size: {_queue.Count})");
            PersistAndNotify();
        }

        /// <summary>Appends a user stop to the end of the queue. Grave entries do not consume the cap.</summary>
        public void AppendStop(Vector3 worldPos, string? name = null)
        {
            // The configured cap is clamped to 1..10. For example, 0 becomes 1 and 25 becomes 10.
            int cap = _maxWaypoints != null ? Mathf.Clamp(_maxWaypoints.Value, 1, 10) : 10;
            int userCount = CountUserWaypoints();
            // Grave entries are not counted. With a cap of 3, [Grave, A, B] still accepts one more
            // stop.
            if (userCount >= cap)
            {
                _logger.Info(
                    $"[Route] Max user waypoints ({cap}) reached; ignoring new stop at " +
                    $"({worldPos.x:F1}, {worldPos.z:F1}).");
                return;
            }

            Waypoint beacon = new Waypoint(worldPos.x, worldPos.z, name);
            _queue.Add(beacon);
            _logger.Info($"[Route] AppendStop #{_queue.Count - 1} -> {beacon} (Queue size: {_queue.Count}, user stops: {userCount + 1}/{cap})");
            PersistAndNotify();
        }

        /// <summary>User-created stops only (excludes grave entries, which are not cap-counted).</summary>
        private int CountUserWaypoints()
        {
            int n = 0;
            for (int i = 0; i < _queue.Count; i++)
            {
                if (!_queue[i].IsGrave)
                {
                    n++;
                }
            }

            return n;
        }

        public bool RemoveAt(int index)
        {
            if (index < 0 || index >= _queue.Count)
            {
                return false;
            }

            Waypoint removed = _queue[index];
            _queue.RemoveAt(index);
            _logger.Info($"[Route] Removed stop #{index} -> {removed} (Remaining: {_queue.Count})");
            PersistAndNotify();
            return true;
        }

        public bool JumpTo(int index)
        {
            // Index 0 is already the active target, so it is rejected like an out-of-range index.
            if (index <= 0 || index >= _queue.Count)
            {
                return false;
            }

            Waypoint target = _queue[index];
            _queue.RemoveAt(index);
            _queue.Insert(0, target);
            _logger.Info($"[Route] JumpTo -> {target} is now active target #0.");
            PersistAndNotify();
            return true;
        }

        public bool MoveUp(int index)
        {
            if (index <= 0 || index >= _queue.Count)
            {
                return false;
            }

            (_queue[index - 1], _queue[index]) = (_queue[index], _queue[index - 1]);
            _logger.Debug($"[Route] Moved stop #{index} up to #{index - 1}.");
            PersistAndNotify();
            return true;
        }

        public bool MoveDown(int index)
        {
            // The last entry has nothing below it, so Count - 1 is rejected.
            if (index < 0 || index >= _queue.Count - 1)
            {
                return false;
            }

            (_queue[index + 1], _queue[index]) = (_queue[index], _queue[index + 1]);
            _logger.Debug($"[Route] Moved stop #{index} down to #{index + 1}.");
            PersistAndNotify();
            return true;
        }

        public void Clear()
        {
            if (_queue.Count == 0)
            {
                return;
            }

            int removed = _queue.Count;
            _queue.Clear();
            _logger.Info($"[Route] Cleared queue ({removed} stop(s) removed).");
            PersistAndNotify();
        }

        /// <summary>Injects a grave priority entry at index 0 at the death position.</summary>
        public void HandleLocalPlayerDeath(Vector3 deathPos)
        {
            // Each death inserts a new entry even if older grave entries remain. Repeated deaths
            // stack grave entries, newest first.
            if (!_autoGravePriority.Value)
            {
                _logger.Debug("[Route] Local player died, but AutoGravePriority is disabled.");
                return;
            }

            Waypoint beacon = new Waypoint(deathPos.x, deathPos.z, "Grave", isGrave: true);
            _queue.Insert(0, beacon);
            _logger.Info($"[Route] AutoGravePriority inserted {beacon} at index 0 (Queue size: {_queue.Count}).");
            PersistAndNotify();
        }

        /// <summary>
        /// Invoked when the local player takes their own tombstone. Clears the nearest matching grave
        /// queue entry and may remove the vanilla death map pin.
        /// </summary>
        public void HandleOwnTombstoneRetrieved(Vector3 tombstonePos)
        {
            int bestIndex = -1;
            // The search starts at the match radius, and <= lets an entry exactly 18 m away match.
            // On a tie the later index wins. Only one grave entry is removed per retrieval.
            float bestDist = GraveMatchRadius;

            for (int i = 0; i < _queue.Count; i++)
            {
                if (!_queue[i].IsGrave)
                {
                    continue;
                }

                float dist = _queue[i].HorizontalDistanceTo(tombstonePos);
                if (dist <= bestDist)
                {
                    bestDist = dist;
                    bestIndex = i;
                }
            }

            if (bestIndex >= 0)
            {
                Waypoint removed = _queue[bestIndex];
                _queue.RemoveAt(bestIndex);
                _logger.Info($"[Route] Grave retrieved -> cleared {removed} (Remaining: {_queue.Count}).");
                PersistAndNotify();
            }

            // Pin removal runs whether or not a queue entry matched.
            if (_removeDeathPinOnRetrieval.Value)
            {
                TryRemoveNearestDeathPin(tombstonePos);
            }
        }

        private void CheckArrival(Vector3 playerPos)
        {
            Waypoint head = _queue[0];
            // The threshold is floored at 1 m. A configured radius of 0 or below still arrives
            // within 1 m.
            float threshold = Mathf.Max(1f, _arrivalRadius.Value);
            float dist = head.HorizontalDistanceTo(playerPos);
            if (dist > threshold)
            {
                return;
            }

            // Removal and the save happen before WaypointArrived fires, so handlers see the queue
            // without the reached stop.
            _queue.RemoveAt(0);
            string tail = _queue.Count > 0 ? $"Next -> {_queue[0]}" : "Queue complete.";
            _logger.Info($"[Route] Arrived at {head} (dist={dist:F1}m <= {threshold:F1}m). {tail}");
            PersistAndNotify();
            WaypointArrived?.Invoke(head);
        }

        private void LoadSession(long worldUid, string characterName)
        {
            // Session state is set before the load. The in-memory queue is replaced by the file
            // contents, or by an empty queue when the file is missing or unreadable.
            _activeWorldUid = worldUid;
            _activeCharacterName = characterName;
            _sessionLoaded = true;
            _queue.Clear();

            // Storage resolves the path from the current per-character setting, so the same UID
            // and name can map to a different file after that setting changes.
            List<Waypoint> loaded = _storage.Load(worldUid, characterName, out string filePath);
            _queue.AddRange(loaded);

            _logger.Debug($"[Route] Session active | WorldUID={worldUid} | Character='{characterName}' | File='{filePath}'");
            LogQueueSnapshot();
            RouteChanged?.Invoke();
        }

        private void UnloadSession()
        {
            _logger.Debug($"[Route] Session unloaded (WorldUID={_activeWorldUid}, Character='{_activeCharacterName}').");
            _sessionLoaded = false;
            _activeWorldUid = 0;
            _activeCharacterName = string.Empty;
            _queue.Clear();
            RouteChanged?.Invoke();
        }

        private void OnStorageScopeChanged(object? sender, EventArgs e)
        {
            if (!_sessionLoaded)
            {
                return;
            }

            _logger.Info($"[Route] SaveRoutePerCharacter changed to {_savePerCharacter.Value}. Reloading route file...");
            // This reloads the file for the new scope. The current queue is not written to that
            // file first, so it is replaced by whatever the new-scope file holds.
            LoadSession(_activeWorldUid, _activeCharacterName);
        }

        private void PersistAndNotify()
        {
            // With no session loaded, changes stay in memory only. The next LoadSession clears
            // them.
            if (_sessionLoaded)
            {
                _storage.Save(_activeWorldUid, _activeCharacterName, _queue);
            }

            LogQueueSnapshot();
            RouteChanged?.Invoke();
        }

        private void LogQueueSnapshot()
        {
            // This returns early so the snapshot string is never built when debug logging is off.
            if (!_logger.IsDebugEnabled)
            {
                return;
            }

            if (_queue.Count == 0)
            {
                _logger.Debug("[Route] Queue snapshot: <empty>");
                return;
            }

            string[] tokens = new string[_queue.Count];
            for (int i = 0; i < _queue.Count; i++)
            {
                tokens[i] = $"[{i}] {_queue[i]}";
            }

            _logger.Debug($"[Route] Queue snapshot ({_queue.Count}): {string.Join(" -> ", tokens)}");
        }

        private void TryRemoveNearestDeathPin(Vector3 tombstonePos)
        {
            Minimap? minimap = Minimap.instance;
            if (minimap == null)
            {
                return;
            }

            if (!_minimapPinsProbed)
            {
                _minimapPinsProbed = true;
                _minimapPinsField = AccessTools.Field(typeof(Minimap), "m_pins");
                _logger.Debug($"Minimap pins reflection probe | m_pins={(_minimapPinsField != null ? "FOUND" : "MISSING")}");
            }

            if (_minimapPinsField == null)
            {
                return;
            }

            // If the field holds no List<PinData>, this returns without removing anything.
            if (_minimapPinsField.GetValue(minimap) is not List<Minimap.PinData> pins)
            {
                return;
            }

            // Vanilla death marker uses Minimap.PinType.Death. Match the nearest one within 18m.
            Minimap.PinData? nearest = null;
            // Squared distances are compared to skip the square root: 18 m squared is 324.
            float bestSq = GraveMatchRadius * GraveMatchRadius;
            for (int i = 0; i < pins.Count; i++)
            {
                Minimap.PinData pin = pins[i];
                if (pin.m_type != Minimap.PinType.Death)
                {
                    continue;
                }

                float dx = pin.m_pos.x - tombstonePos.x;
                float dz = pin.m_pos.z - tombstonePos.z;
                float distSq = dx * dx + dz * dz;
                // <= lets a later pin win a tie. At most one death pin is removed per call.
                if (distSq <= bestSq)
                {
                    bestSq = distSq;
                    nearest = pin;
                }
            }

            if (nearest != null)
            {
                minimap.RemovePin(nearest);
                _logger.Info($"[Route] Removed vanilla death pin at ({nearest.m_pos.x:F1}, {nearest.m_pos.z:F1}).");
            }
            else
            {
                _logger.Debug("[Route] No matching vanilla death pin found near retrieved tombstone.");
            }
        }

        private static string ResolveCharacterName(Player localPlayer)
        {
            // Prefer the player's name. Fall back through the PlayerProfile.
            string? fromPlayer = localPlayer.GetPlayerName();
            // The name picks the route file in per-character mode. The final "Viking" fallback
            // means nameless characters all share one file.
            if (!string.IsNullOrWhiteSpace(fromPlayer))
            {
                return fromPlayer!;
            }

            string? fromProfile = Game.instance?.GetPlayerProfile()?.GetName();
            return string.IsNullOrWhiteSpace(fromProfile) ? "Viking" : fromProfile!;
        }

        public void Dispose()
        {
            // Safe to call twice; the handler is detached only once.
            if (_disposed)
            {
                return;
            }

            _savePerCharacter.SettingChanged -= OnStorageScopeChanged;
            _disposed = true;
        }
    }
}
