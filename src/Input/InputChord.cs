/*
 * Turns a '+'-separated hotkey string into an immutable chord of modifier tokens plus one trigger
 * token, then answers per-frame questions about it. Parse builds every instance except the shared
 * Empty one. The last token becomes the trigger, and all earlier tokens, in written order, become
 * modifiers. IsTriggered needs every modifier held and the trigger pressed this frame, while
 * IsSuppressingVanillaAction reports the looser condition used to block a clashing game action.
 * FormatFriendly only relabels token display names for UI and never changes what is matched.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RavenRoute.Input
{
    /// <summary>
    /// Parses hotkey combo strings that may contain ZInput tokens.
    /// Recognised forms (tokens joined by '+'):
    /// <code>
    ///   LeftAlt                 → KeyCode binding
    ///   ZInput:Map              → dynamic token, reads ZInput.GetButton("Map")
    ///   ZInput:Map+F6           → map button + F6 chord
    ///   G                       → standard KeyCode trigger
    ///   LeftControl+LeftShift+F7 → keyboard modifier chain
    /// </code>
    /// </summary>
    public sealed class InputChord
    {
        /// <summary>
        /// Matched case-insensitively, so "zinput:Map" works too; the text after the prefix is
        /// trimmed and kept verbatim as the button name.
        /// </summary>
        private const string ZInputTokenPrefix = "ZInput:";

        private static readonly char[] SplitSeparator = { '+' };

        /// <summary>
        /// Private so that chords come only from Parse or Empty; Modifiers excludes the trigger, so
        /// a single-token chord has a zero-length Modifiers array.
        /// </summary>
        private InputChord(BindingToken[] modifiers, BindingToken trigger, bool isBound, string displayText, string diagnosticBreakdown)
        {
            Modifiers = modifiers;
            Trigger = trigger;
            IsBound = isBound;
            DisplayText = displayText;
            DiagnosticBreakdown = diagnosticBreakdown;
        }

        public BindingToken[] Modifiers { get; }
        public BindingToken Trigger { get; }
        public bool IsBound { get; }
        public string DisplayText { get; }
        public string DiagnosticBreakdown { get; }

        /// <summary>
        /// Shared unbound chord returned for blank, "None" or tokenless input. Its Trigger is the
        /// default token (no ZInput flag, KeyCode.None, null display name), which the three query
        /// methods never read because they check IsBound first.
        /// </summary>
        public static readonly InputChord Empty = new InputChord(
            Array.Empty<BindingToken>(),
            default,
            isBound: false,
            displayText: "None",
            diagnosticBreakdown: "Unbound");

        /// <summary>Parses a combo string. Falls back to <see cref="Empty"/> when nothing usable is present.</summary>
        public static InputChord Parse(string? rawValue, out string? note)
        {
            // The note reports only dropped input; when several tokens are dropped, each later
            // message overwrites the earlier one, so callers see just the last.
            note = null;
            if (string.IsNullOrWhiteSpace(rawValue))
            {
                return Empty;
            }

            string trimmed = rawValue!.Trim();
            // Case-insensitive, so "none" or "NONE" also means unbound rather than a ZInput action
            // of that name.
            if (string.Equals(trimmed, "None", StringComparison.OrdinalIgnoreCase))
            {
                return Empty;
            }

            // Example: "LeftControl + ZInput:Map + F6" splits into three parts. RemoveEmptyEntries
            // drops the empty piece from a doubled "++" but keeps whitespace-only pieces, which
            // the trim-and-skip below handles.
            string[] parts = trimmed.Split(SplitSeparator, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return Empty;
            }

            var tokens = new List<BindingToken>(parts.Length);
            var displayNames = new List<string>(parts.Length);
            var diagnosticNames = new List<string>(parts.Length);
            for (int i = 0; i < parts.Length; i++)
            {
                string part = parts[i].Trim();
                if (part.Length == 0)
                {
                    continue;
                }

                if (part.StartsWith(ZInputTokenPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    string name = part.Substring(ZInputTokenPrefix.Length).Trim();
                    if (name.Length == 0)
                    {
                        // A bare "ZInput:" is dropped rather than bound, since SafeZInputButton
                        // reports false for an empty name on every call.
                        note = $"Ignored empty ZInput token in '{rawValue}'.";
                        continue;
                    }

                    tokens.Add(new BindingToken(name));
                    displayNames.Add(name);
                    diagnosticNames.Add($"ZInput({name})");
                    continue;
                }

                // The int check stops numeric text like "5" from becoming a KeyCode, because
                // Enum.TryParse accepts numeric values. Such text, unknown names and a "None" part
                // all fall through to the ZInput branch, so "5" becomes a ZInput token named "5".
                if (!int.TryParse(part, out _) && Enum.TryParse<KeyCode>(part, ignoreCase: true, out KeyCode parsedKey)
                    && parsedKey != KeyCode.None)
                {
                    tokens.Add(new BindingToken(parsedKey));
                    displayNames.Add(parsedKey.ToString());
                    diagnosticNames.Add($"KeyCode({parsedKey})");
                }
                else
                {
                    // Not a KeyCode name — treat as a Valheim input action name.
                    tokens.Add(new BindingToken(part));
                    displayNames.Add(part);
                    diagnosticNames.Add($"ZInput({part})");
                }
            }

            // Reached when every part was skipped, e.g. "ZInput:" or " + ", which leaves nothing
            // to use as a trigger.
            if (tokens.Count == 0)
            {
                note = $"Binding '{rawValue}' contained no usable tokens and was treated as unbound.";
                return Empty;
            }

            // Continuing the example: modifiers become [LeftControl, Map] and F6 the trigger;
            // DisplayText reads "LeftControl + Map + F6" and DiagnosticBreakdown
            // "KeyCode(LeftControl) + ZInput(Map) + KeyCode(F6)".
            int modifierCount = tokens.Count - 1;
            var modifiers = modifierCount > 0 ? new BindingToken[modifierCount] : Array.Empty<BindingToken>();
            for (int i = 0; i < modifierCount; i++)
            {
                modifiers[i] = tokens[i];
            }

            BindingToken trigger = tokens[tokens.Count - 1];
            string displayText = string.Join(" + ", displayNames);
            string diagnostic = string.Join(" + ", diagnosticNames);
            return new InputChord(modifiers, trigger, isBound: true, displayText, diagnostic);
        }

        /// <summary>
        /// Modifiers use held state and the trigger uses the press edge, so holding the whole chord
        /// fires once, on the frame the trigger goes down; modifiers pressed after the trigger do
        /// not fire it. Checking stops at the first modifier not held.
        /// </summary>
        public bool IsTriggered()
        {
            if (!IsBound)
            {
                return false;
            }

            for (int i = 0; i < Modifiers.Length; i++)
            {
                if (!Modifiers[i].IsHeld())
                {
                    return false;
                }
            }

            return Trigger.IsDown();
        }

        /// <summary>
        /// <para>True when all modifiers of the chord are held, or, for a modifier-less chord, when the bare
        /// trigger is pressed. Used to swallow vanilla actions bound to the same chord.</para>
        /// </summary>
        public bool IsSuppressingVanillaAction()
        {
            if (!IsBound)
            {
                return false;
            }

            // With no modifiers the bare trigger must go down this frame, so a single-key chord
            // suppresses only on its press frame.
            if (Modifiers.Length == 0)
            {
                return Trigger.IsDown();
            }

            // With modifiers the trigger state is ignored: holding just LeftControl of a
            // LeftControl+F7 chord suppresses on every frame it stays down.
            for (int i = 0; i < Modifiers.Length; i++)
            {
                if (!Modifiers[i].IsHeld())
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Human-friendly display string for UI labels: "LAlt + LShift + E" rather than the raw Unity
        /// enum names (LeftAlt / LeftShift). The underlying <see cref="DisplayText"/> and
        /// <see cref="DiagnosticBreakdown"/> remain raw for diagnostics.
        /// </summary>
        public string FormatFriendly()
        {
            if (!IsBound)
            {
                return string.Empty;
            }

            // One slot per modifier plus a final slot for the trigger, in the same order as Parse,
            // so "LeftControl+ZInput:Map+F6" renders as "LCtrl + Map + F6".
            var parts = new string[Modifiers.Length + 1];
            for (int i = 0; i < Modifiers.Length; i++)
            {
                parts[i] = FormatTokenFriendly(Modifiers[i].DisplayName);
            }

            parts[Modifiers.Length] = FormatTokenFriendly(Trigger.DisplayName);
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Works on display names, so KeyCode and ZInput tokens share one table, and several raw
        /// names can collapse to one label, e.g. JoystickButton4, JoyLBumper and JoyTabLeft all
        /// show "LB". Matching is exact and case-sensitive, and unknown names are returned
        /// unchanged.
        /// </summary>
        private static string FormatTokenFriendly(string raw)
        {
            // Collapse Unity's "LeftX / RightX" enum names into short "LX / RX" labels. Unity mouse buttons are
            // 0-indexed (Mouse0 = LMB); extra buttons are displayed 1-indexed.
            switch (raw)
            {
                case "LeftShift": return "LShift";
                case "RightShift": return "RShift";
                case "LeftControl": return "LCtrl";
                case "RightControl": return "RCtrl";
                case "LeftAlt": return "LAlt";
                case "RightAlt": return "RAlt";
                case "Mouse0": return "LMB";
                case "Mouse1": return "RMB";
                case "Mouse2": return "MMB";
                case "Mouse3": return "Mouse4";
                case "Mouse4": return "Mouse5";
                case "Return": return "Enter";
                case "Escape": return "Esc";
                case "Delete": return "Del";
                case "Backspace": return "Bksp";
                case "UpArrow": return "↑";
                case "DownArrow": return "↓";
                case "LeftArrow": return "←";
                case "RightArrow": return "→";
                // Gamepad / joystick labels.
                case "JoyButtonA":
                case "JoystickButton0": return "A";
                case "JoyButtonB":
                case "JoystickButton1": return "B";
                case "JoyButtonX":
                case "JoystickButton2": return "X";
                case "JoyButtonY":
                case "JoystickButton3": return "Y";
                case "JoyTabLeft":
                case "JoyLBumper":
                case "JoystickButton4": return "LB";
                case "JoyRBumper":
                case "JoyTabRight":
                case "JoystickButton5": return "RB";
                case "JoyAltKeys":
                case "JoyLTrigger": return "LT";
                case "JoyRTrigger": return "RT";
                case "JoyDPadUp": return "D-Pad ↑";
                case "JoyDPadDown": return "D-Pad ↓";
                case "JoyDPadLeft": return "D-Pad ←";
                case "JoyDPadRight": return "D-Pad →";
                case "JoyLStick": return "LS";
                case "JoyRStick": return "RS";
                case "JoyBack": return "Back";
                case "JoyStart": return "Start";
                default: return raw;
            }
        }
    }
}
