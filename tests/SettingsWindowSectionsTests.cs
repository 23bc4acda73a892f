/*
 * Runs the save-and-apply paths for logging switches, editor background and completion usage, then
 * checks the results again after a fresh read from disk. Reread switches AppPaths.Root away and
 * back with a read in between, which makes the next getter load the saved file.
 * CompletionUsageStore is pointed at a file inside the data folder and reloaded from it with
 * UseFileForTests. The DataFolder collection keeps these tests from running alongside others that
 * change the same static paths.
 */
using System;
using System.IO;
using System.Linq;
using MSSQLTool.Completion;
using MSSQLTool.Editor;
using Xunit;

namespace MSSQLTool.Tests
{
    /// <summary>
    /// The save-and-apply paths the settings window takes for each group (the WPF control itself
    /// cannot load under Mono).
    /// </summary>
    [Collection(DataFolder.Name)]
    public class SettingsWindowSectionsTests
    {
        /// <summary>Points the data folder away and back, so the next read comes from the file.</summary>
        private static void Reread(DataFolder data)
        {
            AppPaths.Root = Path.Combine(data.Path, "elsewhere");
            SettingsManager.GetLoggingSettings();
            AppPaths.Root = data.Path;
        }

        [Fact]
        public void SavedLoggingSwitchesTurnModulesOffAtOnceAndStaySaved()
        {
            using (var data = new DataFolder())
            {
                try
                {
                    SettingsManager.LoggingSettings logging = SettingsManager.GetLoggingSettings();
                    logging.logCompletion = false;
                    // Saving also applies the switches: completion turns off at once while
                    // highlight stays on, with no separate Apply call.
                    Assert.True(SettingsManager.SaveLoggingSettings(logging));
                    Assert.False(ModuleLogSettings.IsEnabled(LogModule.Completion));
                    Assert.True(ModuleLogSettings.IsEnabled(LogModule.Highlight));

                    Reread(data);
                    Assert.False(SettingsManager.GetLoggingSettings().logCompletion);
                    // A null save is refused and returns false.
                    Assert.False(SettingsManager.SaveLoggingSettings(null));
                }
                finally
                {
                    // Turns all modules back on so later tests start with every switch on.
                    ModuleLogSettings.ApplyMask(ModuleLogSettings.AllModulesMask);
                }
            }
        }

        [Fact]
        public void BackgroundTransparencyIsSavedAsClampedOpacity()
        {
            using (var data = new DataFolder())
            {
                SettingsManager.EditorBackgroundSettings background = SettingsManager.GetEditorBackgroundSettings();
                background.enabled = true;
                background.image = "builtin:sage-breeze";
                // A transparency of 100 would mean opacity 0. The value reads back as 5, so the
                // lowest opacity kept is 5, shown as transparency 95. A value of 60 makes the
                // round trip unchanged.
                background.opacityPercent = EditorBackgroundRules.TransparencyToOpacity(100);
                Assert.True(SettingsManager.SaveEditorBackgroundSettings(background));
                Reread(data);

                SettingsManager.EditorBackgroundSettings read = SettingsManager.GetEditorBackgroundSettings();
                Assert.Equal(5, read.opacityPercent);
                Assert.Equal(95, EditorBackgroundRules.OpacityToTransparency(read.opacityPercent));
                Assert.Equal(60, EditorBackgroundRules.OpacityToTransparency(EditorBackgroundRules.TransparencyToOpacity(60)));
                Assert.True(read.enabled);
                Assert.Equal("builtin:sage-breeze", read.image);
            }
        }

        [Fact]
        public void UsageEntriesAreRemovedAsListedAndClearedForGood()
        {
            using (var data = new DataFolder())
            {
                string file = Path.Combine(data.Path, "usage.json");
                // Calling UseFileForTests again with the same file reloads the store from disk.
                // This is how the removals and the Clear are shown to persist. Passing null in the
                // finally block restores the store's default file.
                CompletionUsageStore.UseFileForTests(file);
                try
                {
                    CompletionUsageStore.Record("srv|Sales", new CompletionItem { DisplayText = "dbo.Orders", Kind = CompletionItemKind.Table });
                    CompletionUsageStore.Record("srv|Sales", new CompletionItem { DisplayText = "dbo.Customers", Kind = CompletionItemKind.Table });
                    CompletionUsageEntry listed = CompletionUsageStore.Snapshot().Single(entry => entry.Display == "dbo.Orders");

                    // Scope matching ignores case, so the upper-cased scope still finds the entry.
                    // The second removal returns false because the entry is gone.
                    Assert.True(CompletionUsageStore.Remove(listed.Scope.ToUpperInvariant(), listed.Kind, listed.Display));
                    Assert.False(CompletionUsageStore.Remove(listed.Scope, listed.Kind, listed.Display));
                    CompletionUsageStore.UseFileForTests(file);
                    Assert.Equal(new[] { "dbo.Customers" }, CompletionUsageStore.Snapshot().Select(entry => entry.Display));

                    CompletionUsageStore.Clear();
                    CompletionUsageStore.UseFileForTests(file);
                    Assert.Empty(CompletionUsageStore.Snapshot());
                }
                finally
                {
                    CompletionUsageStore.UseFileForTests(null);
                }
            }
        }
    }
}
