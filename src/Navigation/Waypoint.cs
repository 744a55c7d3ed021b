/*
 * Models a route stop as an X/Z position with an optional name and a grave flag, plus the
 * versioned document that holds a list of them for one file. Waypoint supplies a fallback label, a
 * horizontal distance and a conversion to and from plain dictionaries. RouteDocument wraps the
 * list with schema version, world UID and character name. Reading walks the parsed JSON object
 * tree, keeping each valid stop and skipping bad ones, so a partly damaged file still yields its
 * good entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace RavenRoute.Navigation
{
    /// <summary>
    /// Single navigation target on the 2D floor-plane (X, Z). Altitude is intentionally
    /// discarded by <see cref="HorizontalDistanceTo"/>.
    /// </summary>
    public sealed class Waypoint
    {
        public string Name { get; set; }
        public float X { get; set; }
        public float Z { get; set; }
        public bool IsGrave { get; set; }

        /// <summary>
        /// Name is trimmed and null becomes empty, so later code never sees a null Name from here;
        /// the coordinates are taken as given.
        /// </summary>
        public Waypoint(float x, float z, string? name = null, bool isGrave = false)
        {
            X = x;
            Z = z;
            Name = name?.Trim() ?? string.Empty;
            IsGrave = isGrave;
        }

        /// <summary>Human-readable label.</summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(Name))
                {
                    return Name;
                }

                // Unnamed stops fall back to rounded coordinates: X=12.6, Z=-3.4 gives "(13, -3)",
                // or "Grave (13, -3)" for a grave.
                return IsGrave
                    ? $"Grave ({Mathf.RoundToInt(X)}, {Mathf.RoundToInt(Z)})"
                    : $"({Mathf.RoundToInt(X)}, {Mathf.RoundToInt(Z)})";
            }
        }

        /// <summary>Euclidean distance on the horizontal plane (X/Z) — Y is ignored by design.</summary>
        public float HorizontalDistanceTo(Vector3 worldPos)
        {
            float dx = X - worldPos.x;
            float dz = Z - worldPos.z;
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Coordinates are rounded to two decimals for the file, so 103.456 is saved as about
        /// 103.46; a reloaded stop can differ slightly from the value held in memory.
        /// </summary>
        public Dictionary<string, object?> ToJsonObject()
        {
            return new Dictionary<string, object?>
            {
                ["name"] = Name,
                ["x"] = Math.Round(X, 2),
                ["z"] = Math.Round(Z, 2),
                ["isGrave"] = IsGrave,
            };
        }

        /// <summary>
        /// Returns false, so the caller drops the entry, when it is not a dictionary or lacks a
        /// usable x or z. A missing or non-string name becomes empty, and isGrave is true only for
        /// a stored boolean true.
        /// </summary>
        public static bool TryFromJsonObject(object? raw, out Waypoint? waypoint)
        {
            waypoint = null;
            if (raw is not Dictionary<string, object?> dict)
            {
                return false;
            }

            if (!TryGetFloat(dict, "x", out float x) || !TryGetFloat(dict, "z", out float z))
            {
                return false;
            }

            string name = dict.TryGetValue("name", out object? n) && n is string ns ? ns : string.Empty;
            bool isGrave = dict.TryGetValue("isGrave", out object? g) && g is bool gb && gb;
            waypoint = new Waypoint(x, z, name, isGrave);
            return true;
        }

        private static bool TryGetFloat(Dictionary<string, object?> dict, string key, out float value)
        {
            value = 0f;
            if (!dict.TryGetValue(key, out object? raw) || raw == null)
            {
                return false;
            }

            switch (raw)
            {
                // A double outside float range becomes infinity when cast and is rejected, as is
                // NaN; int and long values are accepted as they are.
                case double d:
                    value = (float)d;
                    return !float.IsNaN(value) && !float.IsInfinity(value);
                case float f:
                    value = f;
                    return !float.IsNaN(value) && !float.IsInfinity(value);
                case int i:
                    value = i;
                    return true;
                case long l:
                    value = l;
                    return true;
                // String numbers are parsed with the invariant culture, so "12.5" reads the same
                // under any system locale.
                case string s when float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed):
                    value = parsed;
                    return true;
                default:
                    return false;
            }
        }

        public override string ToString()
        {
            return $"{DisplayName} @ ({X:F1}, {Z:F1}){(IsGrave ? " [GRAVE]" : string.Empty)}";
        }
    }

    /// <summary>Versioned on-disk model for a route file.</summary>
    public sealed class RouteDocument
    {
        /// <summary>
        /// Defaults to CurrentSchemaVersion; a file that stores its own version keeps it through a
        /// read.
        /// </summary>
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;
        public long WorldUid { get; set; }
        public string CharacterName { get; set; } = string.Empty;
        public List<Waypoint> Waypoints { get; set; } = new List<Waypoint>();

        public const int CurrentSchemaVersion = 1;

        public Dictionary<string, object?> ToJsonObject()
        {
            var entries = new List<object?>(Waypoints.Count);
            for (int i = 0; i < Waypoints.Count; i++)
            {
                entries.Add(Waypoints[i].ToJsonObject());
            }

            return new Dictionary<string, object?>
            {
                ["schemaVersion"] = SchemaVersion,
                ["worldUid"] = WorldUid,
                ["characterName"] = CharacterName,
                ["waypoints"] = entries,
            };
        }

        /// <summary>
        /// Starts from the fallbacks, so non-dictionary input, or a dictionary missing keys, still
        /// yields a document with the caller's UID and name and an empty or partial list.
        /// </summary>
        public static RouteDocument FromJsonObject(object? raw, long fallbackWorldUid, string fallbackCharacterName)
        {
            var doc = new RouteDocument { WorldUid = fallbackWorldUid, CharacterName = fallbackCharacterName };
            if (raw is not Dictionary<string, object?> dict)
            {
                return doc;
            }

            // Numbers are picked up here only when the parser produced a double; the cast
            // truncates, so 1.9 reads as 1.
            if (dict.TryGetValue("schemaVersion", out object? v) && v is double dv)
            {
                doc.SchemaVersion = (int)dv;
            }

            // The stored UID and name win over the fallbacks when the file has them.
            if (dict.TryGetValue("worldUid", out object? u) && u is double du)
            {
                doc.WorldUid = (long)du;
            }

            if (dict.TryGetValue("characterName", out object? c) && c is string cs)
            {
                doc.CharacterName = cs;
            }

            // Each entry is checked on its own; an invalid one is skipped and the rest keep their
            // order.
            if (dict.TryGetValue("waypoints", out object? arr) && arr is List<object?> entries)
            {
                for (int i = 0; i < entries.Count; i++)
                {
                    if (Waypoint.TryFromJsonObject(entries[i], out Waypoint? wp) && wp != null)
                    {
                        doc.Waypoints.Add(wp);
                    }
                }
            }

            return doc;
        }
    }
}
