using UnityEngine;

namespace RavenRoute.Input
{
    /// <summary>
    /// Single atomic token inside a possibly-compound hotkey binding. Either a Unity KeyCode or a
    /// <see cref="ZInput"/> button name, so users can bind a hotkey directly to a rebindable
    /// input action (e.g. the "Map" button).
    ///
    /// Tokens parsed from a combo string become KeyCode tokens when they name a KeyCode; tokens with
    /// the explicit "ZInput:" prefix, or that name no KeyCode, become ZInput tokens.
    /// </summary>
    public readonly struct BindingToken
    {
        public bool IsZInput { get; }
        public KeyCode Key { get; }
        public string ZInputName { get; }
        public string DisplayName { get; }

        public BindingToken(KeyCode key)
        {
            IsZInput = false;
            Key = key;
            ZInputName = string.Empty;
            DisplayName = key.ToString();
        }

        public BindingToken(string zInputName)
        {
            IsZInput = true;
            // A ZInput token carries KeyCode.None. IsHeld and IsDown branch on IsZInput, so that
            // Key is never polled.
            Key = KeyCode.None;
            ZInputName = zInputName;
            DisplayName = zInputName;
        }

        public bool IsHeld()
        {
            if (IsZInput)
            {
                return SafeZInputButton(ZInputName, downOnly: false);
            }

            return UnityEngine.Input.GetKey(Key);
        }

        public bool IsDown()
        {
            if (IsZInput)
            {
                return SafeZInputButton(ZInputName, downOnly: true);
            }

            return UnityEngine.Input.GetKeyDown(Key);
        }

        private static bool SafeZInputButton(string name, bool downOnly)
        {
            // This reports not pressed while ZInput is not yet created or the name is empty.
            if (ZInput.instance == null || string.IsNullOrEmpty(name))
            {
                return false;
            }

            try
            {
                // Any exception from the lookup is swallowed and reported as not pressed.
                return downOnly ? ZInput.GetButtonDown(name) : ZInput.GetButton(name);
            }
            catch
            {
                // Never let unknown ZInput names crash Update.
                return false;
            }
        }
    }
}
