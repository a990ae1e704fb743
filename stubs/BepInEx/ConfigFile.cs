// Stand-in for BepInEx.Configuration.ConfigFile: reads and writes a BepInEx-style .cfg text file, with SettingChanged.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>
    /// A plug-in's settings file. Bind reads a value from the file (lines loaded by Reload are kept
    /// as orphans until bound); Save writes every bound entry and every orphan, sorted by section
    /// then key. With SaveOnConfigSet (the default) each Bind and each changed value saves the file.
    /// </summary>
    public class ConfigFile
    {
        internal static readonly ManualLogSource ConfigLog = new ManualLogSource("BepInEx");

        private readonly object _ioLock = new object();
        private readonly BepInPlugin _ownerMetadata;
        private bool _reloading;

        /// <summary>Bound entries by definition.</summary>
        protected Dictionary<ConfigDefinition, ConfigEntryBase> Entries { get; } = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        /// <summary>Values read from the file whose definition is not bound (yet); kept on Save.</summary>
        protected Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        /// <summary>Opens the file at configPath: reads it when it exists, else writes it when saveOnInit.</summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            if (configPath == null)
                throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _ownerMetadata = ownerMetadata;

            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>Save the file after every Bind and every changed value. True by default.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        /// <summary>Raised after any bound entry's value changed (also when Reload changes it).</summary>
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        /// <summary>Raised after Reload has read the file.</summary>
        public event EventHandler ConfigReloaded;

        /// <summary>
        /// Creates the entry, or returns the one already bound under this definition (a different T
        /// throws InvalidCastException). A value for it in the file replaces the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (configDefinition == null)
                throw new ArgumentNullException(nameof(configDefinition));
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system. Supported types: " +
                    string.Join(", ", TomlTypeConverter.SupportedTypeNames()));

            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (Entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return (ConfigEntry<T>)existing;

                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                Entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string fromFile))
                {
                    OrphanedEntries.Remove(configDefinition);
                    entry.SetSerializedValue(fromFile);
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>Unbinds an entry. The file keeps it until the next Save. Orphans are not affected.</summary>
        public bool Remove(ConfigDefinition key)
        {
            lock (_ioLock) return Entries.Remove(key);
        }

        /// <summary>
        /// Reads the file again: values of bound entries are set from it (raising SettingChanged
        /// where they change), every other line becomes an orphan. Throws when the file is missing.
        /// </summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                string[] lines = File.ReadAllLines(ConfigFilePath);
                OrphanedEntries.Clear();
                _reloading = true;
                try
                {
                    string section = string.Empty;
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("#"))
                            continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int equals = line.IndexOf('=');
                        if (equals < 0)
                            continue;

                        string key = line.Substring(0, equals).Trim();
                        string value = line.Substring(equals + 1).Trim();
                        ConfigDefinition definition;
                        try { definition = new ConfigDefinition(section, key); }
                        catch (ArgumentException) { continue; }

                        if (Entries.TryGetValue(definition, out ConfigEntryBase entry))
                            entry.SetSerializedValue(value);
                        else
                            OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    _reloading = false;
                }
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes every bound entry (with its description, type, default and acceptable values) and
        /// every orphan, grouped by section; sections and keys sorted ordinally.
        /// </summary>
        public void Save()
        {
            lock (_ioLock)
            {
                string directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory))
                    Directory.CreateDirectory(directory);

                var all = Entries.Select(e => new { Definition = e.Key, Entry = e.Value, Value = e.Value.GetSerializedValue() })
                    .Concat(OrphanedEntries.Select(o => new { Definition = o.Key, Entry = (ConfigEntryBase)null, Value = o.Value }));

                using (StreamWriter writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false)))
                {
                    if (_ownerMetadata != null)
                    {
                        writer.WriteLine("## Settings file was created by plugin " + _ownerMetadata.Name + " v" + _ownerMetadata.Version);
                        writer.WriteLine("## Plugin GUID: " + _ownerMetadata.GUID);
                        writer.WriteLine();
                    }

                    foreach (var section in all.GroupBy(x => x.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                    {
                        writer.WriteLine("[" + section.Key + "]");
                        foreach (var item in section.OrderBy(x => x.Definition.Key, StringComparer.Ordinal))
                        {
                            writer.WriteLine();
                            item.Entry?.WriteDescription(writer);
                            writer.WriteLine(item.Definition.Key + " = " + item.Value);
                        }
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>Called by an entry whose value changed: saves (unless reloading), then raises the events.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            if (SaveOnConfigSet && !_reloading)
                Save();

            SettingChangedEventArgs args = new SettingChangedEventArgs(changedEntry);
            changedEntry.RaiseSettingChanged(sender, args);
            EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
            if (handlers == null)
                return;
            foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
            {
                try { handler(sender, args); }
                catch (Exception ex) { ConfigLog.LogError(ex); }
            }
        }
    }

    /// <summary>What SettingChanged reports: the entry whose value changed.</summary>
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }
}
