/*
 * Imports settings from a legacy config file in the same folder into the current BepInEx config
 * file, working on raw text lines rather than ConfigEntry objects. Migrate finds the legacy file
 * and builds the merged text. It writes that text through a temp file while holding a backup of
 * the current file, reloads the ConfigFile, and only then retires the legacy file. The merge
 * parses both texts with the same section and entry readers and matches entries by section plus
 * key, ignoring case. Any failure before retirement rolls back and leaves the legacy file in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace Hearthkeeper
{
    /// <summary>
    /// Migrates the legacy config from ZaldeDor.Hearthkeeper.cfg to
    /// ZaldeDor365.Hearthkeeper.cfg. Existing current settings win; every missing definition is
    /// imported from the legacy file.
    /// </summary>
    internal static class LegacyConfigMigration
    {
        /// <summary>
        /// The legacy file is looked up in the current config file's directory.
        /// </summary>
        private const string LegacyConfigFileName = "ZaldeDor.Hearthkeeper.cfg";
        private const string RetiredConfigSuffix = ".migrated.bak";

        /// <summary>Merges missing legacy entries; existing current values win.</summary>
        internal static bool Migrate(ConfigFile currentConfig, ManualLogSource log)
        {
            if (currentConfig == null)
                return false;

            string currentPath = currentConfig.ConfigFilePath;
            if (String.IsNullOrEmpty(currentPath))
                return false;

            string directory = Path.GetDirectoryName(currentPath);
            if (String.IsNullOrEmpty(directory))
                return false;

            string legacyPath = Path.Combine(directory, LegacyConfigFileName);
            if (!File.Exists(legacyPath))
                return false;

            // Never merge a file with itself.
            if (String.Equals(legacyPath, currentPath, StringComparison.OrdinalIgnoreCase))
                return false;

            string tempPath = currentPath + ".migration.tmp";
            string backupPath = currentPath + ".migration-backup";
            bool currentExisted = File.Exists(currentPath);

            try
            {
                string legacyText = File.ReadAllText(legacyPath);
                // With no current file there is nothing to keep, so the legacy text is used whole,
                // including its comment lines.
                string mergedText = currentExisted
                    ? MergeMissingEntries(File.ReadAllText(currentPath), legacyText)
                    : legacyText;

                // Write everything to a temp file, replace the new config, reload it, and only
                // then retire the legacy file. If any step fails, no legacy settings are discarded.
                if (currentExisted)
                    File.Copy(currentPath, backupPath, true);

                File.WriteAllText(tempPath, mergedText);
                if (currentExisted)
                {
                    // Copy with overwrite is used because File.Move fails when the destination
                    // already exists.
                    File.Copy(tempPath, currentPath, true);
                    File.Delete(tempPath);
                }
                else
                {
                    File.Move(tempPath, currentPath);
                }

                // Reload makes the live ConfigFile read the merged text from disk. The backup is
                // deleted only after this succeeds, so a failed reload still finds the backup in
                // the catch block.
                currentConfig.Reload();
                if (File.Exists(backupPath))
                    File.Delete(backupPath);

                // Retirement catches its own errors, so the method still returns true even if the
                // legacy file cannot be removed.
                RetireLegacyConfig(legacyPath, log);
                log?.LogInfo("Migrated legacy Hearthkeeper configuration from " + LegacyConfigFileName + " to ZaldeDor365.Hearthkeeper.cfg.");
                return true;
            }
            catch (Exception ex)
            {
                try
                {
                    // Rollback first discards the temp file. It then either restores the backed-up
                    // current file and reloads it, or, when no current file existed before,
                    // deletes the one this attempt created.
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                    if (File.Exists(backupPath))
                    {
                        File.Copy(backupPath, currentPath, true);
                        File.Delete(backupPath);
                        currentConfig.Reload();
                    }
                    else if (!currentExisted && File.Exists(currentPath))
                    {
                        File.Delete(currentPath);
                    }
                }
                catch (Exception restoreEx)
                {
                    if (log != null)
                        log.LogError("Hearthkeeper config migration failed, and restoring the pre-migration config also failed: " + restoreEx);
                }

                if (log != null)
                    log.LogError("Could not migrate the legacy Hearthkeeper config. The old config was left in place: " + ex);
                return false;
            }
        }

        /// <summary>
        /// Inserts old entries whose section/key is absent from the current file at the end of their
        /// section; sections missing entirely are appended.
        /// </summary>
        private static string MergeMissingEntries(string currentText, string legacyText)
        {
            // Migrate catches this exception and rolls back. A non-blank legacy file that parses
            // to no entries is therefore never counted as migrated and is never retired.
            List<ConfigEntryLine> legacyEntries = ParseEntries(legacyText);
            if (!String.IsNullOrWhiteSpace(legacyText) && legacyEntries.Count == 0)
                throw new InvalidDataException("The legacy Hearthkeeper config exists but no configuration entries could be read from it.");

            HashSet<string> existingDefinitions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> existingSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ParseDefinitions(currentText, existingDefinitions, existingSections);

            Dictionary<string, List<ConfigEntryLine>> missingBySection = new Dictionary<string, List<ConfigEntryLine>>(StringComparer.OrdinalIgnoreCase);
            List<string> missingSectionOrder = new List<string>();
            // Groups the missing legacy entries by section, in first-seen order. Each definition
            // is added to the set as it is taken, so when the legacy file repeats a key, only the
            // first copy is imported.
            for (int i = 0; i < legacyEntries.Count; i++)
            {
                ConfigEntryLine entry = legacyEntries[i];
                string definition = MakeDefinition(entry.Section, entry.Key);
                if (existingDefinitions.Contains(definition))
                    continue;

                List<ConfigEntryLine> sectionEntries;
                if (!missingBySection.TryGetValue(entry.Section, out sectionEntries))
                {
                    sectionEntries = new List<ConfigEntryLine>();
                    missingBySection[entry.Section] = sectionEntries;
                    missingSectionOrder.Add(entry.Section);
                }
                sectionEntries.Add(entry);
                existingDefinitions.Add(definition);
            }

            // With nothing missing, the current text comes back unchanged, with its original line
            // endings, and Migrate still rewrites the file with it.
            if (missingBySection.Count == 0)
                return currentText;

            string[] lines = SplitLines(currentText);
            List<string> output = new List<string>(lines.Length + legacyEntries.Count + 16);
            string currentSection = null;
            HashSet<string> insertedSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // A header ends the previous section, so that section's missing entries are emitted
            // before the new header, after its last existing line. Lines before the first header
            // trigger nothing. Example: current lines "[A]", "x = 1", "[B]" and a missing legacy
            // line "y = 2" in A give "[A]", "x = 1", "", "y = 2", "[B]".
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string sectionLine;
                if (TryReadSection(line, out sectionLine))
                {
                    if (currentSection != null)
                        AppendMissingEntries(output, currentSection, missingBySection, insertedSections);
                    currentSection = sectionLine;
                }
                output.Add(line);
            }

            // The last section has no following header, so it is flushed here.
            if (currentSection != null)
                AppendMissingEntries(output, currentSection, missingBySection, insertedSections);

            // The current file may lack one or more sections; append any missing section whole.
            for (int i = 0; i < missingSectionOrder.Count; i++)
            {
                string section = missingSectionOrder[i];
                List<ConfigEntryLine> entries;
                if (insertedSections.Contains(section) || !missingBySection.TryGetValue(section, out entries) || entries.Count == 0)
                    continue;

                // SplitLines turns a trailing newline into a final empty line, so text that ends
                // in a newline already ends blank and gets no extra separator.
                if (output.Count > 0 && !String.IsNullOrEmpty(output[output.Count - 1]))
                    output.Add(String.Empty);
                output.Add("[" + section + "]");
                output.Add(String.Empty);
                // Only the raw entry lines are copied; comment lines above them in the legacy file
                // are not carried over.
                for (int j = 0; j < entries.Count; j++)
                    output.Add(entries[j].RawLine);
                insertedSections.Add(section);
            }

            // Output is rejoined with the platform newline and ends with a newline, so CR-only or
            // mixed line endings in the current file become uniform.
            return String.Join(Environment.NewLine, output) + Environment.NewLine;
        }

        /// <summary>
        /// Called once per header in the current file. insertedSections stops a section that
        /// appears under several headers from getting its entries twice, and a blank line separates
        /// the entries from any non-blank line before them.
        /// </summary>
        private static void AppendMissingEntries(List<string> output, string section, Dictionary<string, List<ConfigEntryLine>> missingBySection, HashSet<string> insertedSections)
        {
            if (insertedSections.Contains(section))
                return;

            List<ConfigEntryLine> entries;
            if (!missingBySection.TryGetValue(section, out entries) || entries.Count == 0)
                return;

            if (output.Count > 0 && !String.IsNullOrEmpty(output[output.Count - 1]))
                output.Add(String.Empty);

            for (int i = 0; i < entries.Count; i++)
                output.Add(entries[i].RawLine);
            insertedSections.Add(section);
        }

        /// <summary>
        /// Entries before the first header are skipped because section starts empty. Header lines
        /// are tested first, so they never count as entries.
        /// </summary>
        private static List<ConfigEntryLine> ParseEntries(string text)
        {
            List<ConfigEntryLine> entries = new List<ConfigEntryLine>();
            string section = String.Empty;
            string[] lines = SplitLines(text);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string nextSection;
                if (TryReadSection(line, out nextSection))
                {
                    section = nextSection;
                    continue;
                }

                string key;
                if (!String.IsNullOrEmpty(section) && TryReadEntry(line, out key))
                    entries.Add(new ConfigEntryLine(section, key, line));
            }
            return entries;
        }

        /// <summary>
        /// Reads the current text the same way ParseEntries reads the legacy text, but records only
        /// section-plus-key definitions and the section names seen.
        /// </summary>
        private static void ParseDefinitions(string text, HashSet<string> definitions, HashSet<string> sections)
        {
            string section = String.Empty;
            string[] lines = SplitLines(text);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                string nextSection;
                if (TryReadSection(line, out nextSection))
                {
                    section = nextSection;
                    sections.Add(nextSection);
                    continue;
                }

                string key;
                if (!String.IsNullOrEmpty(section) && TryReadEntry(line, out key))
                    definitions.Add(MakeDefinition(section, key));
            }
        }

        /// <summary>
        /// A line must trim to at least three characters and be wrapped in brackets. "[ ]" is
        /// rejected because its inner text trims to empty.
        /// </summary>
        private static bool TryReadSection(string line, out string section)
        {
            section = null;
            if (String.IsNullOrWhiteSpace(line))
                return false;

            string trimmed = line.Trim();
            if (trimmed.Length < 3 || trimmed[0] != '[' || trimmed[trimmed.Length - 1] != ']')
                return false;

            // Section names are compared by their trimmed inner text.
            section = trimmed.Substring(1, trimmed.Length - 2).Trim();
            return section.Length > 0;
        }

        /// <summary>
        /// Lines starting with # or ; after leading spaces are comments. The first '=' splits the
        /// line, so "A = b=c" gives key "A". A line such as "  = v" fails because its trimmed key
        /// is empty.
        /// </summary>
        private static bool TryReadEntry(string line, out string key)
        {
            key = null;
            if (String.IsNullOrWhiteSpace(line))
                return false;

            string trimmed = line.TrimStart();
            if (trimmed.StartsWith("#") || trimmed.StartsWith(";"))
                return false;

            int equals = line.IndexOf('=');
            if (equals <= 0)
                return false;

            key = line.Substring(0, equals).Trim();
            return key.Length > 0;
        }

        private static string MakeDefinition(string section, string key)
        {
            // Section and key are never empty at this point; the unit separator avoids accidental collisions.
            return section + "\u001F" + key;
        }

        /// <summary>
        /// CRLF, a lone CR and LF all count as one line break. Null or empty text gives no lines,
        /// and text ending in a newline gives a final empty element.
        /// </summary>
        private static string[] SplitLines(string text)
        {
            if (String.IsNullOrEmpty(text))
                return Array.Empty<string>();

            return text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        }

        /// <summary>
        /// The first backup ever made is kept, because an existing backup file is never
        /// overwritten. The legacy file is then deleted whether or not a copy was needed.
        /// </summary>
        private static void RetireLegacyConfig(string legacyPath, ManualLogSource log)
        {
            if (!File.Exists(legacyPath))
                return;

            string retiredBackupPath = legacyPath + RetiredConfigSuffix;
            try
            {
                if (!File.Exists(retiredBackupPath))
                    File.Copy(legacyPath, retiredBackupPath, false);

                File.Delete(legacyPath);
            }
            catch (Exception ex)
            {
                // The new config already contains the complete migrated settings at this point. Do not
                // fail startup just because the old file could not be moved out of BepInEx/config.
                log?.LogWarning("Hearthkeeper settings were migrated successfully, but the old " + LegacyConfigFileName + " could not be retired automatically: " + ex.Message);
            }
        }

        /// <summary>
        /// Holds one parsed legacy entry: the section and key used for matching, plus the line
        /// exactly as read, so an inserted entry keeps its original value and spacing.
        /// </summary>
        private sealed class ConfigEntryLine
        {
            internal readonly string Section;
            internal readonly string Key;
            internal readonly string RawLine;

            internal ConfigEntryLine(string section, string key, string rawLine)
            {
                Section = section;
                Key = key;
                RawLine = rawLine;
            }
        }
    }
}
