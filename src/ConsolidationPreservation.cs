/*
 * Moves consolidation settings from the "05 Sorting" config section into "05 Consolidation", and
 * rate-limits consolidation runs.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace Hearthkeeper
{
    internal sealed class ConsolidationConfigMigration
    {
        private readonly HashSet<string> _newKeys = new HashSet<string>();

        /// <summary>
        /// Must be built before any Bind writes the new section. It records which keys the file
        /// already holds under [05 Consolidation], skipping comments and lines with no key before
        /// '='. A missing file leaves the set empty.
        /// </summary>
        internal ConsolidationConfigMigration(string path)
        {
            if (!System.IO.File.Exists(path)) return;
            string section = "";
            foreach (string raw in System.IO.File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                if (section != "05 Consolidation" || line.StartsWith("#")) continue;
                int equals = line.IndexOf('=');
                if (equals > 0) _newKeys.Add(line.Substring(0, equals).Trim());
            }
        }

        internal ConfigEntry<T> Bind<T>(ConfigFile config, string key, T defaultValue, ConfigDescription description)
        {
            ConfigEntry<T> old = config.Bind("05 Sorting", key, defaultValue, description);
            ConfigEntry<T> current = config.Bind("05 Consolidation", key, defaultValue, description);
            // A key not yet saved under the new section takes the old section's value, which is
            // the default when the old section lacked it too. The old entry is then removed.
            if (!_newKeys.Contains(key)) current.Value = old.Value;
            config.Remove(new ConfigDefinition("05 Sorting", key));
            return current;
        }
    }

    internal sealed class ConsolidationCooldown
    {
        private bool _running;
        private float _until;

        internal bool TryBegin(float now)
        {
            // Refuses while a run is active or within 1.5 seconds of the last start. Finish clears
            // only the running flag, so a run begun at 10.0 blocks the next one until 11.5.
            if (_running || now < _until) return false;
            _running = true; _until = now + 1.5f;
            return true;
        }

        internal void Finish() => _running = false;
    }
}
