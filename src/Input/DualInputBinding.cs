using System;
using BepInEx.Configuration;
using ValheimModShared;

namespace RavenRoute.Input
{
    /// <summary>
    /// One action bound twice: a keyboard/mouse combo and a gamepad combo, each kept in its own
    /// config entry and parsed with <see cref="InputChord.Parse"/>. Either chord triggers the
    /// action. Both are parsed again whenever either entry changes.
    /// </summary>
    public sealed class DualInputBinding
    {
        private readonly string _name;
        private readonly ConfigEntry<string> _keyboardMouseEntry;
        private readonly ConfigEntry<string> _gamepadEntry;
        private readonly DiagnosticLogger _logger;

        public DualInputBinding(string name, ConfigEntry<string> keyboardMouseEntry, ConfigEntry<string> gamepadEntry, DiagnosticLogger logger)
        {
            _name = name;
            _keyboardMouseEntry = keyboardMouseEntry;
            _gamepadEntry = gamepadEntry;
            _logger = logger;

            Reparse();
            _keyboardMouseEntry.SettingChanged += OnEntryChanged;
            _gamepadEntry.SettingChanged += OnEntryChanged;
        }

        /// <summary>Raised after either combo string changed and both were parsed again.</summary>
        public event Action? BindingChanged;

        public InputChord KeyboardMouseChord { get; private set; } = InputChord.Empty;
        public InputChord GamepadChord { get; private set; } = InputChord.Empty;

        /// <summary>True when either chord fires this frame; names the device and its input.</summary>
        public bool IsTriggered(out string device, out string input)
        {
            if (KeyboardMouseChord.IsTriggered())
            {
                device = "KeyboardMouse";
                input = KeyboardMouseChord.DisplayText;
                return true;
            }

            if (GamepadChord.IsTriggered())
            {
                device = "Gamepad";
                input = GamepadChord.DisplayText;
                return true;
            }

            device = string.Empty;
            input = string.Empty;
            return false;
        }

        /// <summary>The friendly label of that device's chord, empty when it is unbound.</summary>
        public string GetFriendlyHint(bool gamepad)
        {
            return (gamepad ? GamepadChord : KeyboardMouseChord).FormatFriendly();
        }

        public bool IsSuppressingVanillaAction()
        {
            return KeyboardMouseChord.IsSuppressingVanillaAction() || GamepadChord.IsSuppressingVanillaAction();
        }

        private void Reparse()
        {
            KeyboardMouseChord = Parse(_keyboardMouseEntry, "keyboard/mouse");
            GamepadChord = Parse(_gamepadEntry, "gamepad");
        }

        private InputChord Parse(ConfigEntry<string> entry, string device)
        {
            InputChord chord = InputChord.Parse(entry.Value, out string? note);
            if (note != null)
            {
                _logger.Warn($"[Input] {_name} ({device}): {note}");
            }

            _logger.Debug($"[Input] {_name} ({device}) = {chord.DiagnosticBreakdown}");
            return chord;
        }

        private void OnEntryChanged(object sender, EventArgs e)
        {
            Reparse();
            BindingChanged?.Invoke();
        }
    }
}
