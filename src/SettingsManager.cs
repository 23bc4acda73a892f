using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using MSSQLTool.Analysis;
using Newtonsoft.Json;

namespace MSSQLTool
{
    /// <summary>
    /// Reads and writes MSSQLTool's settings: one JSON file, settings.json under AppPaths.Root.
    /// A missing or unreadable file gives the defaults. The file is read once per data folder and
    /// kept; each save replaces the kept copy, so every getter sees what the last save wrote.
    /// </summary>
    internal static class SettingsManager
    {
        private static readonly object Sync = new object();
        private static SettingsDocument current;
        private static string currentPath;
        private static int analysisSettingsVersion;

        public static string SettingsPath
        {
            // Built on every call, so a change of AppPaths.Root is seen at the next Load.
            get { return Path.Combine(AppPaths.Root, "settings.json"); }
        }

        /// <summary>Raised by each save of the analysis settings, so open editors re-read them.</summary>
        public static int AnalysisSettingsVersion
        {
            // Volatile.Read pairs with the Interlocked increment, so other threads see the latest
            // count without taking Sync.
            get { return Volatile.Read(ref analysisSettingsVersion); }
        }

        public static AnalysisSettings GetAnalysisSettings()
        {
            // The kept instance itself is returned, not a copy. A caller that changes it changes
            // what every other getter sees, whether or not it is saved.
            return Load().analysis;
        }

        public static bool SaveAnalysisSettings(AnalysisSettings settings)
        {
            if (settings == null) return false;
            bool saved = Save(document => document.analysis = settings);
            // Raised only after a successful write, so a reader that sees the new number reads the
            // saved settings.
            if (saved) Interlocked.Increment(ref analysisSettingsVersion);
            return saved;
        }

        public static ColorSettingsData GetColorSettings()
        {
            return Load().colors;
        }

        public static EditorBackgroundSettings GetEditorBackgroundSettings()
        {
            return Load().editorBackground;
        }

        public static SqlCompletionSettings GetSqlCompletionSettings()
        {
            return Load().completion;
        }

        public static LoggingSettings GetLoggingSettings()
        {
            return Load().logging;
        }

        /// <summary>Open editors repaint their highlights in the saved colours at once.</summary>
        public static bool SaveColorSettings(ColorSettingsData settings)
        {
            // Listeners are notified only when the file was written.
            if (settings == null || !Save(document => document.colors = settings)) return false;
            ColorSettingsRuntime.NotifyChanged();
            return true;
        }

        public static bool SaveEditorBackgroundSettings(EditorBackgroundSettings settings)
        {
            return settings != null && Save(document => document.editorBackground = settings);
        }

        public static bool SaveSqlCompletionSettings(SqlCompletionSettings settings)
        {
            return settings != null && Save(document => document.completion = settings);
        }

        /// <summary>The module switches take effect at once, as they do at start.</summary>
        public static bool SaveLoggingSettings(LoggingSettings settings)
        {
            if (settings == null || !Save(document => document.logging = settings)) return false;
            // Apply runs only after a successful write, so the running mask follows what was
            // saved.
            ModuleLogSettings.Apply(settings);
            return true;
        }

        private static SettingsDocument Load()
        {
            lock (Sync)
            {
                string path = SettingsPath;
                // The kept document counts only for the folder it was read from. When
                // AppPaths.Root points elsewhere, the file there is read instead. Case is ignored
                // in the comparison.
                if (current != null && string.Equals(currentPath, path, StringComparison.OrdinalIgnoreCase))
                    return current;

                SettingsDocument document = null;
                try
                {
                    // A missing file and a file holding JSON null both leave document null, and so
                    // give the defaults.
                    if (File.Exists(path))
                        document = JsonConvert.DeserializeObject<SettingsDocument>(File.ReadAllText(path));
                }
                catch (Exception ex)
                {
                    // An unreadable file still yields a kept default document, so the next save
                    // overwrites that file with the defaults plus that one change.
                    MSSQLToolPackage._logger?.Warn("Settings file could not be read, defaults are used: " + ex.Message);
                }

                // Complete runs on every fresh read, so no getter returns a null section or a null
                // dictionary.
                current = Complete(document ?? new SettingsDocument());
                currentPath = path;
                return current;
            }
        }

        private static bool Save(Action<SettingsDocument> change)
        {
            lock (Sync)
            {
                // The change is made on the kept document and the whole document is written, so
                // one save also writes any earlier unsaved edits to the kept sections.
                SettingsDocument document = Load();
                change(document);
                try
                {
                    string path = SettingsPath;
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    // The JSON goes to a ".tmp" file first, so an exception while serializing or
                    // writing leaves settings.json as it was.
                    string temp = path + ".tmp";
                    File.WriteAllText(temp, JsonConvert.SerializeObject(document, Formatting.Indented));
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(temp, path);
                    return true;
                }
                catch (Exception ex)
                {
                    MSSQLToolPackage._logger?.Error(ex, "Settings could not be saved.");
                    // The kept document already holds the failed change; dropping it makes the
                    // next getter read the file again, so the failed change is not seen.
                    current = null;
                    return false;
                }
            }
        }

        /// <summary>A file written by an older version may lack whole sections; they get defaults.</summary>
        private static SettingsDocument Complete(SettingsDocument document)
        {
            document.analysis = document.analysis ?? new AnalysisSettings();
            document.analysis.ruleSeverity = document.analysis.ruleSeverity ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            document.colors = document.colors ?? new ColorSettingsData();
            // Find and the colour rows index entries directly, so a null map from the file becomes
            // an empty one whose keys ignore case.
            document.colors.entries = document.colors.entries ?? new Dictionary<string, ColorSettingEntry>(StringComparer.OrdinalIgnoreCase);
            document.editorBackground = document.editorBackground ?? new EditorBackgroundSettings();
            document.completion = document.completion ?? new SqlCompletionSettings();
            document.logging = document.logging ?? new LoggingSettings();
            return document;
        }

        internal sealed class SettingsDocument
        {
            public AnalysisSettings analysis = new AnalysisSettings();
            public ColorSettingsData colors = new ColorSettingsData();
            public EditorBackgroundSettings editorBackground = new EditorBackgroundSettings();
            public SqlCompletionSettings completion = new SqlCompletionSettings();
            public LoggingSettings logging = new LoggingSettings();
        }

        internal sealed class ColorSettingsData
        {
            public Dictionary<string, ColorSettingEntry> entries = new Dictionary<string, ColorSettingEntry>(StringComparer.OrdinalIgnoreCase);

            /// <summary>Null when the user never changed that colour.</summary>
            public ColorSettingEntry Find(string id)
            {
                ColorSettingEntry entry;
                // A null id gives null here, since TryGetValue would throw on a null key.
                return id != null && entries != null && entries.TryGetValue(id, out entry) ? entry : null;
            }
        }

        internal sealed class ColorSettingEntry
        {
            public bool enabled = true;
            /// <summary>"#RRGGBB", or empty for the catalog default.</summary>
            public string color = string.Empty;
        }

        internal sealed class EditorBackgroundSettings
        {
            public bool enabled;
            /// <summary>A file path, or the name of a built-in picture.</summary>
            public string image = string.Empty;
            public string fit = "UniformToFill";
            public int opacityPercent = 15;
            public bool dimOnDarkTheme = true;
            public bool useBackdrop;

            public static string NormalizeFit(string fit)
            {
                // Trimmed and case-insensitive. Null, blank or unknown names fall back to
                // UniformToFill. For example, " TILE " gives "Tile" and "stretch" gives
                // "UniformToFill".
                switch ((fit ?? string.Empty).Trim().ToLowerInvariant())
                {
                    case "fill": return "Fill";
                    case "uniform": return "Uniform";
                    case "tile": return "Tile";
                    default: return "UniformToFill";
                }
            }
        }

        internal sealed class SqlCompletionSettings
        {
            public string completionCommitKey = "Tab";
            public int delayMilliseconds = 100;
            public int maximumItems = 200;
            public bool showObjectDetails = true;
            public bool enableColumnPicker = true;
            public bool preferRecentlyUsed = true;
            public bool trustServerCertificate = true;
            public bool resultsPanelAutoShow = true;
            public bool testMode;
            public bool detailedCompletionLog;
            public bool completionFocusLog;
        }

        /// <summary>One switch per LogModule; ModuleLogSettings.Apply turns them into its mask.</summary>
        internal sealed class LoggingSettings
        {
            public bool logGeneral = true;
            public bool logCompletion = true;
            public bool logQueryTabs = true;
            public bool logQueryTextHistory = true;
            public bool logExecutionHistory = true;
            public bool logMetadataCache = true;
            public bool logResultGrid = true;
            public bool logQueryTemplates = true;
            public bool logHighlight = true;
        }
    }
}
