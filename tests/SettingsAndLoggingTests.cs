/*
 * Tests settings persistence in SettingsManager, UI-culture lookups in LocalizationManager,
 * per-module log switches, and the redaction applied to log text. The settings tests point
 * AppPaths.Root at another folder and then back, so that values are checked as they come from the
 * saved file rather than from objects already in memory. Tests that change static state put it
 * back in finally blocks: the UI culture, the package logger and the module mask.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using MSSQLTool.Analysis;
using MSSQLTool.Completion;
using NLog;
using NLog.Config;
using NLog.Targets;
using Xunit;

namespace MSSQLTool.Tests
{
    /// <summary>
    /// Classes in the same xUnit collection never run in parallel. These tests change AppPaths.Root
    /// and shared settings, so they must not overlap.
    /// </summary>
    [Collection(DataFolder.Name)]
    public class SettingsAndLoggingTests
    {
        [Fact]
        public void AnalysisSettingsSaveReadBackAndRaiseTheVersion()
        {
            using (new DataFolder())
            {
                int version = SettingsManager.AnalysisSettingsVersion;
                AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                settings.showHover = false;
                settings.ruleSeverity["select-star"] = "error";

                Assert.True(SettingsManager.SaveAnalysisSettings(settings));

                // A successful save raises the version by exactly one.
                Assert.Equal(version + 1, SettingsManager.AnalysisSettingsVersion);
                string saved = File.ReadAllText(SettingsManager.SettingsPath);
                // The check depends on the saved JSON writing a space after the colon.
                Assert.Contains("\"select-star\": \"error\"", saved);
            }
        }

        [Fact]
        public void SavedSettingsAreReadFromTheFileAfterTheDataFolderChanges()
        {
            using (var data = new DataFolder())
            {
                AnalysisSettings settings = SettingsManager.GetAnalysisSettings();
                // The rule is written in upper case and read back at the end with a lower-case
                // name, so the rule lookup ignores case.
                settings.ruleSeverity["SELECT-STAR"] = "off";
                SettingsManager.SaveAnalysisSettings(settings);

                // A folder with no file gives an empty rule map. Switching back forces the
                // assertion below to read what was written to disk.
                AppPaths.Root = Path.Combine(data.Path, "other");
                Assert.Empty(SettingsManager.GetAnalysisSettings().ruleSeverity);
                AppPaths.Root = data.Path;

                AnalysisSettings read = SettingsManager.GetAnalysisSettings();
                Assert.True(read.IsRuleDisabled("select-star"));
            }
        }

        [Fact]
        public void MissingOrBrokenFileGivesDefaults()
        {
            using (var data = new DataFolder())
            {
                // Unparseable JSON makes each getter return its defaults instead of throwing.
                File.WriteAllText(SettingsManager.SettingsPath, "{ not json");
                Assert.True(SettingsManager.GetAnalysisSettings().enabled);
                Assert.Equal("Tab", SettingsManager.GetSqlCompletionSettings().completionCommitKey);
                Assert.Null(SettingsManager.GetColorSettings().Find("anything"));
                Assert.True(SettingsManager.GetLoggingSettings().logHighlight);

                AppPaths.Root = Path.Combine(data.Path, "partial");
                Directory.CreateDirectory(AppPaths.Root);
                // A section that is present but null still gives a non-null rule map. A section
                // that is missing gives a disabled background.
                File.WriteAllText(SettingsManager.SettingsPath, "{ \"analysis\": null }");
                Assert.NotNull(SettingsManager.GetAnalysisSettings().ruleSeverity);
                Assert.False(SettingsManager.GetEditorBackgroundSettings().enabled);
                // An unknown value maps to UniformToFill, and known values are trimmed and
                // case-folded, so " tile " becomes "Tile".
                Assert.Equal("UniformToFill", SettingsManager.EditorBackgroundSettings.NormalizeFit("stretch"));
                Assert.Equal("Tile", SettingsManager.EditorBackgroundSettings.NormalizeFit(" tile "));
            }
        }

        [Fact]
        public void TranslatesKnownTextsAndKeepsEnglishOtherwise()
        {
            CultureInfo before = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                Assert.Equal("更新", LocalizationManager.T("Refresh"));
                Assert.Equal("Nothing here", LocalizationManager.T("Nothing here"));
                // Format translates the pattern before filling it in, so the Japanese text puts
                // {1}, here 3, before {0}, here 2.
                Assert.Equal("3 件中 2 件を選択", LocalizationManager.Format("{0} of {1} selected", 2, 3));
                Assert.False(LocalizationManager.IsChinese);

                // A regional culture gets the translations for its language. Hong Kong maps to
                // zh-TW and Singapore maps to zh-CN.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("de-AT");
                Assert.Equal("Aktualisieren", LocalizationManager.T("Refresh"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-HK");
                Assert.Equal("zh-TW", LocalizationManager.CurrentLanguage);
                Assert.True(LocalizationManager.IsChinese);
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-SG");
                Assert.Equal("zh-CN", LocalizationManager.CurrentLanguage);
                Assert.True(LocalizationManager.IsChinese);

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                Assert.Equal("2 of 3 selected", LocalizationManager.Format("{0} of {1} selected", 2, 3));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = before;
            }
        }

        [Fact]
        public void ModuleLoggerWritesOnlyForModulesSwitchedOn()
        {
            var memory = new MemoryTarget("memory") { Layout = "${message}" };
            var configuration = new LoggingConfiguration();
            configuration.AddRuleForAllLevels(memory);
            // A private LogFactory keeps this output off the global LogManager configuration.
            var factory = new LogFactory { Configuration = configuration };
            ModuleLogger logger = factory.GetLogger("test");
            try
            {
                ModuleLogSettings.Apply(new SettingsManager.LoggingSettings { logCompletion = false });
                logger.For(LogModule.Completion).Info("completion");
                logger.For(LogModule.Highlight).Info("highlight");
                // A line from an async method of the metadata cache follows the cache's switch.
                ModuleLogSettings.Apply(new SettingsManager.LoggingSettings { logMetadataCache = false });
                // The package logger feeds the memory target. An unknown connection-string keyword
                // makes GetAsync return an error message, and with the cache's switch off its
                // lines never reach Logs.
                MSSQLToolPackage._logger = logger;
                var connection = new ScriptFactoryAccess.ConnectionInfo { FullConnectionString = "no such keyword=1" };
                Assert.NotNull(SqlMetadataCache.GetAsync(connection, CancellationToken.None, TimeSpan.FromSeconds(30)).Result.ErrorMessage);
                // Apply(null) must turn completion back on, since "completion again" is expected
                // in the output.
                ModuleLogSettings.Apply(null);
                logger.For(LogModule.Completion).Info("completion again");

                Assert.Equal(new[] { "highlight", "completion again" }, memory.Logs);
            }
            finally
            {
                MSSQLToolPackage._logger = null;
                ModuleLogSettings.ApplyMask(ModuleLogSettings.AllModulesMask);
            }
        }

        [Fact]
        public void PackageLoggingWritesRedactedLinesUnderTheDataFolder()
        {
            using (var data = new DataFolder())
            {
                MSSQLToolPackage.ConfigureLogging();
                MSSQLToolPackage._logger.Error(new IOException("Password=hunter2"), "Open Server=PRODSQL01");
                // Shutdown flushes and closes the file target before the file is read.
                LogManager.Shutdown();
                MSSQLToolPackage._logger = null;

                string log = File.ReadAllText(Path.Combine(data.Path, "logs", "MSSQLTool.log"));
                Assert.Contains("ERROR", log);
                // Only the start of the placeholder is checked, because the redaction numbering is
                // not reset in this test.
                Assert.Contains("Open Server=<server#", log);
                Assert.Contains("Password=<redacted>", log);
                Assert.DoesNotContain("PRODSQL01", log);
            }
        }

        [Fact]
        public void RedactionMasksNamesSecretsAndLiterals()
        {
            // Numbering restarts here, so the first name of each kind becomes #1.
            LogRedaction.ResetForTests();
            string redacted = LogRedaction.Redact("Server=PRODSQL01;Database=Sales;User Id=alice;Password=hunter2");
            Assert.Equal("Server=<server#1>;Database=<database#1>;User Id=<user#1>;Password=<redacted>", redacted);
            // A name seen before keeps its number, matching is case-insensitive, and only the
            // known database part of a dotted name is replaced.
            Assert.Equal("reading <database#1>.dbo.Orders with token=<redacted>",
                LogRedaction.Redact("reading Sales.dbo.Orders with token=abc123"));
            Assert.Equal("[<server#1>] \\ [<database#1>]", LogRedaction.Redact("[prodsql01]\\[SALES]"));
            // RedactSql masks the body of a literal, including a doubled quote, and keeps the N
            // prefix. Numbers and comment text are masked as well.
            Assert.Equal("select * from t where name = N'<literal>' and id = <number> --<comment>",
                LogRedaction.RedactSql("select * from t where name = N'Bob''s' and id = 12345678 -- who"));
            Assert.Equal("where x = '<literal>", LogRedaction.RedactSql("where x = 'unterminated"));
        }
    }
}
