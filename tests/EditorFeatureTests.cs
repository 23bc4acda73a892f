/*
 * Exercises several editor features through their public entry points: related-highlight analysis
 * and its log line, background picture rules, saved colour settings and their change event, shell
 * caption translation, the rename and qualify refactorings, highlight activation, the diagnostics
 * tagger and the host probe. Three private helpers stand in for the editor. TextHost is a fake
 * text host that applies line-and-column edits to a string and can be made to refuse them after a
 * set count. NullProxy builds an interface object whose members do nothing. TagsOnceChanged runs a
 * dispatcher frame until the tagger reports new tags. Tests that write settings or analyse text
 * run inside a DataFolder, so their files go to a temporary root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using MSSQLTool.Completion;
using MSSQLTool.Editor;
using MSSQLTool.Editor.Vs2022;
using MSSQLTool.Model;
using MSSQLTool.Rendering;
using MSSQLTool.Stubs;
using Xunit;

namespace MSSQLTool.Tests
{
    /// <summary>
    /// Joins the non-parallel DataFolder collection, because the colour and tagger tests change
    /// AppPaths.Root for the whole process.
    /// </summary>
    [Collection(DataFolder.Name)]
    public class EditorFeatureTests
    {
        /// <summary>
        /// Renders each span as "start:text" and sorts the spans by start, so expected sets can be
        /// compared as arrays whatever order the analyzer yields them in.
        /// </summary>
        private static string[] Highlighted(string sql, int caret)
        {
            return SqlPromptHighlightAnalyzer.Analyze(sql, caret).OrderBy(s => s.Start)
                .Select(s => s.Start + ":" + sql.Substring(s.Start, s.Length)).ToArray();
        }

        [Fact]
        public void RelatedHighlightsForVariableTableAliasColumnAndInsertPair()
        {
            // A variable: every use in its batch, none after GO.
            string sql = "DECLARE @n int = 1;\nSELECT @n + 1;\nGO\nSELECT @n;";
            // Caret 28 is the n of the @n that starts at 27. The declaration at 8 and that use
            // form the set; the @n after GO lies in the next batch and is left out.
            Assert.Equal(new[] { "8:@n", "27:@n" }, Highlighted(sql, 28));

            // An alias: the table it names, the alias and the columns it qualifies; not the other table.
            sql = "SELECT o.id, l.qty FROM dbo.Orders o JOIN Lines l ON l.oid = o.id";
            // Caret 35 is on the alias o of dbo.Orders. The set holds Orders at 28, the alias and
            // the id columns at 9 and 63 that o qualifies. The qualifier letters at 7 and 61 are
            // not listed themselves, and Lines, l and qty are excluded.
            Assert.Equal(new[] { "9:id", "28:Orders", "35:o", "63:id" }, Highlighted(sql, 35));
            // The table name gives the same set.
            Assert.Equal(Highlighted(sql, 35), Highlighted(sql, 30));

            // A column: every unqualified use in the statement.
            sql = "SELECT total FROM t WHERE total > 1 ORDER BY total";
            // Caret 9 falls inside the first total (7 to 11), and the WHERE and ORDER BY uses at
            // 26 and 45 complete the set.
            Assert.Equal(new[] { "7:total", "26:total", "45:total" }, Highlighted(sql, 9));

            // An INSERT column and the value that goes into it, from either side.
            sql = "INSERT INTO t (a, b) VALUES (1, 2)";
            // b is the second listed column, so it pairs with 2, the second value at 32. Caret 18
            // on the column and caret 32 on the value give the same two spans.
            Assert.Equal(new[] { "18:b", "32:2" }, Highlighted(sql, 18));
            Assert.Equal(new[] { "18:b", "32:2" }, Highlighted(sql, 32));

            // A keyword or a caret outside the text gives nothing.
            Assert.Empty(Highlighted(sql, 2));
            // A caret one past the end yields an empty result rather than an exception.
            Assert.Empty(Highlighted(sql, sql.Length + 1));
        }

        [Fact]
        public void HighlightLogLineNamesTokenSpansAndStatement()
        {
            string sql = "SELECT a FROM t WHERE a = 1;\nSELECT b FROM u";
            // Both spans cover a single character: the a at 7 in the select list and the a at 22
            // in the WHERE clause.
            var spans = new List<HighlightSpan> { new HighlightSpan { Start = 7, Length = 1 }, new HighlightSpan { Start = 22, Length = 1 } };
            // Caret 8 sits just after the a at 7 and still names token a. Each span's text is
            // listed in brackets, and the statement is only the first one, up to and including its
            // semicolon.
            Assert.Equal("related highlight caret=8 token='a' related=2 [a, a] statement='SELECT a FROM t WHERE a = 1;'",
                HighlightLogDescription.DescribeHighlight(sql, 8, spans));

            // At most 12 spans are listed, line breaks become spaces and long snippets are cut.
            string longText = "SELECT x\n" + new string('y', 40);
            // Fourteen identical spans, each covering the whole 49-character text, which is 9
            // characters of "SELECT x" plus its newline and then 40 y.
            var many = Enumerable.Range(0, 14).Select(_ => new HighlightSpan { Start = 0, Length = longText.Length }).ToList();
            string line = HighlightLogDescription.DescribeHighlight(longText, 0, many);
            // Each snippet keeps 32 characters and then an ellipsis: the 9 of "SELECT x" with the
            // newline turned into a space, followed by 23 y.
            Assert.Contains("related=14 [SELECT x " + new string('y', 23) + "…, ", line);
            // Of the 14 spans, 12 are listed and the remaining 2 are summarised as "+2".
            Assert.Contains(", +2] statement=", line);
            // Null text and null spans give an empty token and statement and a zero count, and the
            // negative caret is printed unchanged.
            Assert.Equal("related highlight caret=-5 token='' related=0 statement=''", HighlightLogDescription.DescribeHighlight(null, -5, null));
        }

        [Fact]
        public void BackgroundImagesFitAndOpacity()
        {
            // Built-in names, also the older ones, resolve into the assembly's resources, which ship each picture.
            // WPF registers the pack scheme in the shell; here the packaging helper does it.
            Assert.Equal("pack", System.IO.Packaging.PackUriHelper.UriSchemePack);
            // The built-in name is trimmed and matched without regard to case, and the older name
            // Night-Sky resolves to the violet-starlight picture.
            Assert.Equal(EditorBackgroundRules.BuiltInPackPrefix + "violet-starlight.jpg", EditorBackgroundRules.ResolveImageUri(" builtin:Night-Sky ").AbsoluteUri);
            // An unknown built-in name resolves to null rather than to a broken URI.
            Assert.Null(EditorBackgroundRules.ResolveImageUri("builtin:unknown"));
            var resources = new List<string>();
            // Reads the keys of the assembly's compiled WPF resource table, so each built-in name
            // can be checked against a picture that is actually embedded.
            Assembly assembly = typeof(EditorBackgroundRules).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("MSSQLTool.g.resources")))
                foreach (DictionaryEntry entry in reader) resources.Add((string)entry.Key);
            foreach (string name in EditorBackgroundRules.BuiltInImages)
            {
                // OriginalString shows the URI as ResolveImageUri built it, with the assembly
                // short name and the component path.
                Assert.Equal("pack://application:,,,/MSSQLTool;component/Resources/backgrounds/" + name + ".jpg", EditorBackgroundRules.ResolveImageUri("builtin:" + name).OriginalString);
                Assert.Contains("resources/backgrounds/" + name + ".jpg", resources);
            }

            // A file path counts only while the file exists.
            string file = Path.GetTempFileName();
            try
            {
                // An existing file path resolves to a file URI.
                Assert.True(EditorBackgroundRules.ResolveImageUri(file).IsFile);
            }
            finally
            {
                File.Delete(file);
            }
            // The same path resolves to null once its file has been deleted.
            Assert.Null(EditorBackgroundRules.ResolveImageUri(file));
            // Whitespace alone is not a path and resolves to null.
            Assert.Null(EditorBackgroundRules.ResolveImageUri("  "));

            // Fit: cover crops and centres, Uniform letterboxes, Fill stretches, Tile has no single place.
            Assert.Equal(new System.Windows.Rect(-50, 0, 200, 100), EditorBackgroundRules.PlacementForFit("stretch", 200, 100, 100, 100));
            // A 200 by 100 picture in a 100 by 100 area. Uniform scales it by 0.5 to 100 by 50 and
            // centres it, so y is (100 − 50) / 2 = 25. The cover case above keeps scale 1 to fill
            // the height and shifts x by (100 − 200) / 2 = −50.
            Assert.Equal(new System.Windows.Rect(0, 25, 100, 50), EditorBackgroundRules.PlacementForFit("uniform", 200, 100, 100, 100));
            // Fill ignores the aspect ratio and takes the whole area, and the fit name is matched
            // without regard to case.
            Assert.Equal(new System.Windows.Rect(0, 0, 100, 100), EditorBackgroundRules.PlacementForFit("Fill", 200, 100, 100, 100));
            // Tile repeats the picture, so it has no single rectangle and gives an empty one.
            Assert.True(EditorBackgroundRules.PlacementForFit("tile", 200, 100, 100, 100).IsEmpty);
            // A zero picture width gives an empty placement.
            Assert.True(EditorBackgroundRules.PicturePlacement(0, 100, 100, 100).IsEmpty);
            // With a zoom of 9, the 200 by 100 area comes back unchanged.
            Assert.Equal(new System.Windows.Size(200, 100), EditorBackgroundRules.ZoomedArea(200, 100, 9));

            // Opacity stays between 5 and 100; transparency is its complement.
            Assert.Equal(95, EditorBackgroundRules.OpacityToTransparency(2));
            // Transparency 100 would mean opacity 0, which is raised to 5.
            Assert.Equal(5, EditorBackgroundRules.TransparencyToOpacity(100));
            // Converting 60 to transparency 40 and back returns 60.
            Assert.Equal(60, EditorBackgroundRules.TransparencyToOpacity(EditorBackgroundRules.OpacityToTransparency(60)));

            // The base the picture is laid on (and dimmed against) is never our own picture brush.
            Assert.Equal(EditorBackgroundRules.BaseBrushSource.Creation, EditorBackgroundRules.ChooseBase(true, false, true));
            Assert.Equal(EditorBackgroundRules.BaseBrushSource.None, EditorBackgroundRules.ChooseBase(true, true, false));
        }

        [Fact]
        public void SavedColoursAreReadAndAnnounced()
        {
            // The settings file is written under the temporary root, not the real data folder.
            using (var data = new DataFolder())
            {
                int changes = 0;
                EventHandler counter = (_, __) => changes++;
                ColorSettingsRuntime.Changed += counter;
                try
                {
                    var settings = SettingsManager.GetColorSettings();
                    settings.entries[ColorSettingsCatalog.RelatedHighlightId] = new SettingsManager.ColorSettingEntry { enabled = false, color = "#112233" };
                    // The colour is saved with spaces around a colour name, to show that reading
                    // trims it and turns it into hex.
                    settings.entries[ColorSettingsCatalog.BraceMatchId] = new SettingsManager.ColorSettingEntry { enabled = true, color = " red " };
                    settings.entries[ColorSettingsCatalog.CompletionTableId] = new SettingsManager.ColorSettingEntry { enabled = true, color = "not a colour" };
                    // A save that succeeds raises Changed exactly once.
                    Assert.True(SettingsManager.SaveColorSettings(settings));
                    Assert.Equal(1, changes);
                    // A subscriber that throws is logged, and the others still hear of the change.
                    EventHandler failing = (_, __) => { throw new InvalidOperationException(); };
                    ColorSettingsRuntime.Changed += failing;
                    // The failing subscriber throws, yet counter still runs, so the count reaches
                    // 2.
                    ColorSettingsRuntime.NotifyChanged();
                    // Removing the throwing handler keeps later notifications in the process from
                    // hitting it.
                    ColorSettingsRuntime.Changed -= failing;
                    Assert.Equal(2, changes);
                }
                finally
                {
                    // Changed is a static event, so the counter is removed even when an assertion
                    // fails.
                    ColorSettingsRuntime.Changed -= counter;
                }

                // Read back from the file, with the id in any case.
                AppPaths.Root = Path.Combine(data.Path, "elsewhere");
                SettingsManager.GetColorSettings();
                AppPaths.Root = data.Path;
                // " red " is trimmed and given as #FF0000, and the upper-case id still finds the
                // saved entry.
                Assert.Equal("#FF0000", ColorSettingsRuntime.EffectiveColorHex("EDITOR.BRACEMATCH"));

                Assert.False(ColorSettingsRuntime.IsEnabled("EDITOR.relatedHighlight"));
                // An id with no entry counts as enabled.
                Assert.True(ColorSettingsRuntime.IsEnabled("no.such.id"));
                // An id that was never saved counts as enabled.
                Assert.True(ColorSettingsRuntime.IsEnabled(ColorSettingsCatalog.CompletionViewId));
                // Disabled or unreadable colours fall back to the catalog default.
                Assert.Equal(string.Empty, ColorSettingsRuntime.EffectiveColorHex(ColorSettingsCatalog.RelatedHighlightId));
                Assert.Equal("#FF0000", ColorSettingsRuntime.EffectiveColorHex(ColorSettingsCatalog.BraceMatchId));
                // "not a colour" cannot be read, so the catalog colour #287EA6 is used instead.
                Assert.Equal("#287EA6", ColorSettingsRuntime.EffectiveColorHex(ColorSettingsCatalog.CompletionTableId));
                // An unknown id has neither a saved colour nor a catalog colour, so the result is
                // empty.
                Assert.Equal(string.Empty, ColorSettingsRuntime.EffectiveColorHex("no.such.id"));
            }
        }

        [Fact]
        public void ShellCaptionsAreTranslatedFromAnyLanguageOfTheirRow()
        {
            // The UI culture belongs to the thread, so it is saved here and restored in finally
            // for the tests that follow.
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("en-US");
                // Under en-US, a caption taken from the Chinese column of its row comes back as
                // the English text.
                Assert.Equal("Rename", ShellLocalization.TranslateCommandCaption("重命名"));
                // What the installer compares is stable once ShellLocalization has translated it.
                Assert.Equal("Rename", ShellLocalization.TranslateCommandCaption("名前の変更"));
                // Translating an already translated caption returns the same English text.
                Assert.Equal("Qualify Object Names", ShellLocalization.TranslateCommandCaption(ShellLocalization.TranslateCommandCaption("为对象名添加架构")));
                // An English caption passes through unchanged.
                Assert.Equal("Query Options...", ShellLocalization.TranslateCommandCaption("Query Options..."));
                // Null passes through as null.
                Assert.Null(ShellLocalization.TranslateCommandCaption(null));

                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja-JP");
                // Under ja-JP, the English caption is given from the Japanese column of the same
                // row.
                Assert.Equal("名前の変更", ShellLocalization.TranslateCommandCaption("Rename"));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("zh-TW");
                // zh-TW uses its own column, separate from the simplified Chinese one.
                Assert.Equal("重新命名", ShellLocalization.TranslateCommandCaption("Rename"));
                // A language without a column falls back to English.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("pt-BR");
                // Under pt-BR, with no matching column, a simplified Chinese caption still
                // translates to English.
                Assert.Equal("Fix Problem at Caret", ShellLocalization.TranslateCommandCaption("修复光标处的问题"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void RenameAndQualifyEditTheEditorText()
        {
            string sql = "SELECT o.id\r\nFROM Orders o\r\nWHERE o.total > 1;\r\nSELECT o FROM x";
            var host = new TextHost(sql, 1, 12);
            string offered = null;
            // The callback receives the current name and returns the new one.
            string status = EditorRefactoring.Rename(host, null, current => { offered = current; return "ord"; });
            Assert.Equal("o", offered);
            Assert.Equal("Renamed o to ord in 3 places.", status);
            // Only the first statement changes: the o in "SELECT o FROM x" is a different name in
            // a later statement.
            Assert.Equal("SELECT ord.id\r\nFROM Orders ord\r\nWHERE ord.total > 1;\r\nSELECT o FROM x", host.Text);

            // Qualify offers dbo and takes the schema typed.
            host = new TextHost("SELECT *\nFROM a JOIN [b] ON 1 = 1\nUPDATE s.c SET x = 1", 0, 0);
            // The callback is offered dbo and answers with a bracketed schema. The message shows
            // it without brackets, and the text gets "sales." before a and [b]. s.c already has a
            // schema and is left as it is.
            status = EditorRefactoring.Qualify(host, null, schema => schema == "dbo" ? "[sales]" : null);
            Assert.Equal("Added schema sales to 2 object names.", status);
            Assert.Equal("SELECT *\nFROM sales.a JOIN sales.[b] ON 1 = 1\nUPDATE s.c SET x = 1", host.Text);
        }

        [Fact]
        public void RenameAndQualifyLeaveTheTextWhenCancelledRefusedOrFailing()
        {
            const string sql = "SELECT a FROM t";
            var host = new TextHost(sql, 0, 8);
            // A blank new name counts as cancelled: the result is null and nothing changes.
            Assert.Null(EditorRefactoring.Rename(host, null, _ => "  "));
            // Column 8 is just after a, so a is the name being renamed, and t is already the table
            // in that statement.
            Assert.Equal("The name \"t\" is already used in this scope.", EditorRefactoring.Rename(host, null, _ => "t"));
            // SELECT 1 names no table, so Qualify reports that nothing was found.
            Assert.Equal("No unqualified table reference was found.", EditorRefactoring.Qualify(new TextHost("SELECT 1", 0, 0), null, _ => "dbo"));
            // Empty text gives null with no message.
            Assert.Null(EditorRefactoring.Qualify(new TextHost(string.Empty, 0, 0), null, _ => "dbo"));
            // None of the refused or cancelled calls above touched the text.
            Assert.Equal(sql, host.Text);

            // A replace the editor refuses stops the edits and reports it.
            host = new TextHost("SELECT a, a + 1 AS b FROM t", 0, 7) { FailAfter = 1 };
            Assert.Equal("The edit could not be applied.", EditorRefactoring.Rename(host, null, _ => "c"));
        }

        [Fact]
        public void RelatedHighlightCountsAttachedViewsNotClassifiers()
        {
            // A classifier whose buffer never shows in a view leaves the overlay free to draw.
            var classifier = new RelatedHighlightClassifier(new NullProxy<ITextBuffer>().Create(), null);
            try
            {
                // While only a classifier exists, with no attached view, the adornment does not
                // count as active.
                Assert.False(RelatedHighlightActivation.IsAdornmentActive);
            }
            finally
            {
                classifier.Dispose();
            }
            // Disposing the classifier leaves the state inactive as well.
            Assert.False(RelatedHighlightActivation.IsAdornmentActive);
        }

        [Fact]
        public void DiagnosticsTaggerTagsFindingsOfTheCurrentText()
        {
            using (new DataFolder())
            {
                // The DELETE has no WHERE clause, and the finding is tagged on the keyword [0..6).
                var buffer = new StringTextBuffer("DELETE FROM dbo.Orders;");
                ITagger<IErrorTag> tagger = new SqlDiagnosticsTaggerProvider().CreateTagger<IErrorTag>(buffer);
                try
                {
                    Assert.Equal("[0..6) syntax error", TagsOnceChanged(tagger, buffer));
                    // An edit and its undo: the same text on a new snapshot is tagged again.
                    buffer.Replace(new Span(0, 0), "x");
                    buffer.Replace(new Span(0, 1), string.Empty);
                    Assert.Equal("[0..6) syntax error", TagsOnceChanged(tagger, buffer));
                    // An edit that removes the finding removes its tag.
                    buffer.Replace(new Span(22, 0), " WHERE Id = 1");
                    Assert.Equal(string.Empty, TagsOnceChanged(tagger, buffer));
                }
                finally
                {
                    ((IDisposable)tagger).Dispose();
                }
            }
        }

        /// <summary>Pumps the dispatcher as the editor's UI thread does until the tagger raises TagsChanged, then lists its tags.</summary>
        private static string TagsOnceChanged(ITagger<IErrorTag> tagger, ITextBuffer buffer)
        {
            var frame = new DispatcherFrame();
            bool changed = false;
            // Ending the frame returns control from PushFrame below as soon as TagsChanged fires.
            EventHandler<SnapshotSpanEventArgs> handler = (_, __) => { changed = true; frame.Continue = false; };
            tagger.TagsChanged += handler;
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            // A timer posts a stop to the dispatcher after 10 s, so a tagger that never fires ends
            // the wait instead of hanging it. changed then stays false.
            Task.Delay(10000).ContinueWith(_ => dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false)));
            // PushFrame runs a nested message loop on this thread, so work the tagger posts to the
            // dispatcher can run while the test waits.
            Dispatcher.PushFrame(frame);
            // Detached before reading tags, so later waits start with a single handler.
            tagger.TagsChanged -= handler;
            Assert.True(changed, "no TagsChanged within 10 s");
            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            // Asks for tags over the whole current snapshot and formats each as "[start..end)
            // type". Several tags are joined with " | ", and no tags give the empty string.
            return string.Join(" | ", tagger.GetTags(new NormalizedSnapshotSpanCollection(new SnapshotSpan(snapshot, 0, snapshot.Length)))
                .Select(tag => tag.Span.Span + " " + tag.Tag.ErrorType));
        }

        [Fact]
        public void ProbeFindsTheWpfAdornmentLayerSoOverlaysStayOff()
        {
            // EditorOverlays.Track lays its overlays only where decorations are not supported.
            Assert.True(EditorHostFactory.Probe().SupportsDecorations);
        }

        /// <summary>A text buffer for the refactorings: lines and columns as the editor counts them.</summary>
        private sealed class TextHost : IEditorHost
        {
            private readonly int caretLine;
            private readonly int caretColumn;
            public string Text;
            /// <summary>
            /// How many more replaces are accepted before TryReplace returns false. int.MaxValue
            /// sets no limit.
            /// </summary>
            public int FailAfter = int.MaxValue;

            public TextHost(string text, int caretLine, int caretColumn)
            {
                Text = text;
                this.caretLine = caretLine;
                this.caretColumn = caretColumn;
            }

            /// <summary>
            /// Default capabilities, with nothing switched on.
            /// </summary>
            public EditorCapabilities Capabilities => new EditorCapabilities();
            public IntPtr WindowHandle => IntPtr.Zero;
            /// <summary>
            /// The caret never moves from the position given to the constructor.
            /// </summary>
            public bool TryGetCaret(out int line, out int column) { line = caretLine; column = caretColumn; return true; }
            public bool TryReadAllText(out string text) { text = Text; return true; }

            public bool TryReplace(int startLine, int startColumn, int endLine, int endColumn, string text, string description)
            {
                // The decrement happens after the test: with FailAfter = 1, the first call sees 1
                // and succeeds, and the second sees 0 and fails.
                if (FailAfter-- <= 0) return false;
                // Both ends are turned into offsets against the text as it was before this edit,
                // and the edit is then spliced in between them.
                int start = TextPositions.ToOffset(Text, startLine, startColumn);
                int end = TextPositions.ToOffset(Text, endLine, endColumn);
                Text = Text.Substring(0, start) + text + Text.Substring(end);
                return true;
            }

            /// <summary>
            /// The members the refactorings do not use report failure or do nothing.
            /// </summary>
            public bool TryGetSelection(out EditorSelection selection) { selection = default; return false; }
            public bool TryGetLineText(int line, out string text) { text = null; return false; }
            public bool TryGetCaretScreenPoint(out int x, out int y, out int lineHeight) { x = y = lineHeight = 0; return false; }
            public bool TryGetPointOfLineColumn(int line, int column, out int x, out int y) { x = y = 0; return false; }
            public bool TryGetViewport(out int firstVisibleLine, out int visibleLines, out int lineHeight) { firstVisibleLine = visibleLines = lineHeight = 0; return false; }
            public bool TryNavigateTo(int line, int column) => false;
            public void Dispose() { }
        }

        /// <summary>An interface whose members do nothing and return defaults.</summary>
        private sealed class NullProxy<T> : RealProxy
        {
            /// <summary>
            /// RealProxy takes the interface type that the transparent proxy will pretend to
            /// implement.
            /// </summary>
            public NullProxy() : base(typeof(T)) { }

            /// <summary>
            /// Every call on the returned object is routed to Invoke.
            /// </summary>
            public T Create() => (T)GetTransparentProxy();

            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                Type type = ((MethodInfo)call.MethodBase).ReturnType;
                // Value types get their default instance, for example false for bool and 0 for
                // int. void and reference types get null.
                object result = type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null;
                // Returns the result with no out arguments, tied back to the original call.
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }
    }
}
