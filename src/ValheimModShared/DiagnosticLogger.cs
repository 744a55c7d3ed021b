using System;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace ValheimModShared
{
    /// <summary>
    /// Thin wrapper over the plug-in's log source. Debug lines are written only while the
    /// DebugLogging setting is on, at the Info level that the loader's default log keeps, so
    /// callers can check <see cref="IsDebugEnabled"/> before building expensive messages.
    /// </summary>
    public sealed class DiagnosticLogger
    {
        private readonly ManualLogSource _log;
        private readonly ConfigEntry<bool> _debugLogging;

        public DiagnosticLogger(ManualLogSource log, ConfigEntry<bool> debugLogging)
        {
            _log = log;
            _debugLogging = debugLogging;
        }

        public bool IsDebugEnabled => _debugLogging.Value;

        public void Debug(string message)
        {
            if (IsDebugEnabled)
            {
                _log.LogInfo(message);
            }
        }

        public void Info(string message) => _log.LogInfo(message);

        public void Warn(string message) => _log.LogWarning(message);

        public void Error(string message, Exception? ex)
        {
            // The exception's type and message are appended; the stack trace only in debug mode.
            if (ex == null)
            {
                _log.LogError(message);
                return;
            }

            _log.LogError($"{message} ({ex.GetType().Name}: {ex.Message})");
            Debug(ex.ToString());
        }
    }
}
