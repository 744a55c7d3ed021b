using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using ValheimModShared;

namespace RavenRoute.Navigation
{
    /// <summary>
    /// Disk boundary for the per-world (or per-world-and-character) route JSON files. All JSON
    /// marshalling flows through <see cref="ValheimModShared.FileConfigIO"/>, so malformed or
    /// unreadable files are tolerated: the queue simply loads as empty and a diagnostic is emitted.
    /// </summary>
    public sealed class RouteStorage
    {
        private readonly string _storageDirectory;
        private readonly ConfigEntry<bool> _savePerCharacter;
        private readonly DiagnosticLogger _logger;

        public RouteStorage(string modFolderName, ConfigEntry<bool> savePerCharacter, DiagnosticLogger logger)
        {
            // Route files live in a subfolder of the BepInEx config directory named by
            // modFolderName.
            _storageDirectory = Path.Combine(Paths.ConfigPath, modFolderName);
            _savePerCharacter = savePerCharacter;
            _logger = logger;
        }

        public string ResolveRouteFilePath(long worldUid, string characterName)
        {
            // Invariant culture keeps the file name independent of the user's locale number
            // formatting.
            string uidSegment = worldUid.ToString(CultureInfo.InvariantCulture);
            // In per-character mode, a name needing no sanitising, such as world 42 and "Ragnar",
            // gives "42_Ragnar.json". Otherwise every character in the world shares "42.json".
            if (_savePerCharacter.Value)
            {
                string charSegment = FileConfigIO.SanitizeFileName(characterName, "character");
                return Path.Combine(_storageDirectory, $"{uidSegment}_{charSegment}.json");
            }

            return Path.Combine(_storageDirectory, $"{uidSegment}.json");
        }

        /// <summary>
        /// Reads the JSON waypoint queue for the given world + character. A missing file or a file
        /// that fails to parse yields an empty queue and a diagnostic log; no exceptions are
        /// propagated up to the caller. The out parameter lets us surface the effective file path
        /// in diagnostics without re-resolving the path.
        /// </summary>
        public List<Waypoint> Load(long worldUid, string characterName, out string filePath)
        {
            filePath = ResolveRouteFilePath(worldUid, characterName);

            if (!File.Exists(filePath))
            {
                _logger.Debug($"No existing route file at '{filePath}'. Starting with an empty queue.");
                return new List<Waypoint>();
            }

            if (!FileConfigIO.TryReadAllText(filePath, out string text, out string readErr))
            {
                _logger.Warn($"Failed reading route file '{filePath}': {readErr}");
                return new List<Waypoint>();
            }

            try
            {
                object? raw = FileConfigIO.ParseJson(text);
                // The UID and name passed in are used only where the file stores none.
                RouteDocument doc = RouteDocument.FromJsonObject(raw, worldUid, characterName);
                _logger.Info($"Loaded {doc.Waypoints.Count} waypoint(s) from '{Path.GetFileName(filePath)}'.");
                return doc.Waypoints;
            }
            catch (Exception ex)
            {
                _logger.Error($"Malformed JSON in route file '{filePath}'. Starting with an empty queue.", ex);
                return new List<Waypoint>();
            }
        }

        /// <summary>
        /// Writes the queue atomically. Disk IO failures surface via diagnostic logs rather than
        /// exceptions so a locked or read-only config folder cannot starve the rest of the UI.
        /// </summary>
        public bool Save(long worldUid, string characterName, IReadOnlyList<Waypoint> waypoints)
        {
            string filePath = ResolveRouteFilePath(worldUid, characterName);
            // The list is copied so the document does not hold the caller's live list.
            var doc = new RouteDocument
            {
                WorldUid = worldUid,
                CharacterName = characterName,
                Waypoints = new List<Waypoint>(waypoints),
            };
            string json = FileConfigIO.ToPrettyJson(doc.ToJsonObject());
            // On failure this returns false; the queue in memory is left unchanged.
            if (!FileConfigIO.TryWriteAllTextAtomic(filePath, json, out string err))
            {
                _logger.Error($"Failed writing route file '{filePath}': {err}", null);
                return false;
            }

            _logger.Debug($"Saved {waypoints.Count} waypoint(s) to '{Path.GetFileName(filePath)}'.");
            return true;
        }
    }
}
