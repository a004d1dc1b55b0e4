namespace BelneTro.SotfCommon
{
    using System.Collections.Generic;
    using BepInEx.Configuration;
    using BepInEx.Logging;

    /// <summary>The mod's log. Detailed lines are written only while the
    /// full-log setting is on. One-time lines are written once per session
    /// (<see cref="Once"/>).</summary>
    internal static class ModLog
    {
        private static ManualLogSource _log;
        private static ConfigEntry<bool> _full;

        // called first from the plugin's Load: the log source, and the
        // setting that turns the detailed lines on (read at every use, so a
        // change needs no restart)
        internal static void Init(ManualLogSource log, ConfigEntry<bool> full)
        {
            _log = log;
            _full = full;
        }

        /// <summary>
        /// Init must run before this or any other member, since _full stays null until then. The
        /// setting is read on every call.
        /// </summary>
        internal static bool Full => _full.Value;

        // a detailed line, written at Info while the full-log setting is on
        internal static void Trace(string message)
        {
            if (_full.Value)
            {
                _log.LogInfo(message);
            }
        }

        /// <summary>True when <c>id</c>'s <c>what</c> holds a state other than
        /// the one last seen; the first state counts as a change. Always false
        /// while the full-log setting is off. The caller writes its line
        /// there.</summary>
        internal static bool Changed(int id, string what, int state)
        {
            // Nothing is recorded while the setting is off, so states passed during that time are
            // never remembered.
            if (!_full.Value
                || (_state.TryGetValue((id, what), out var seen) && seen == state))
            {
                return false;
            }
            _state[(id, what)] = state;
            return true;
        }

        // keys already written: a message rings once per session
        private static readonly HashSet<string> _once = new HashSet<string>();

        /// <summary>
        /// Keyed by id and topic, so one item tracks several states side by side. Entries are never
        /// removed.
        /// </summary>
        private static readonly Dictionary<(int, string), int> _state =
            new Dictionary<(int, string), int>();

        internal static void Once(string key, string message,
            LogLevel level = LogLevel.Info)
        {
            // A repeated key is dropped even when its message text differs from the first one.
            if (_once.Add(key))
            {
                _log.Log(level, message);
            }
        }
    }
}
