using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using MSSQLTool.Editor.Vs2022;
using MSSQLTool.Model;
using MSSQLTool.Rendering;
using MSSQLTool.Stubs;

namespace MSSQLTool.Example
{
    /// <summary>
    /// Does SSMS's part and no more: holds a .sql file's text in an editor buffer, asks MSSQLTool's
    /// tagger provider for its error tagger, pumps the UI thread's dispatcher until the tags are
    /// published, and prints them; with --show it hosts the Code Analysis window's control.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string path = args.FirstOrDefault(a => a != "--show");
            if (path == null)
            {
                Console.Error.WriteLine("usage: bash example/run.sh FILE.sql [--show]");
                return 2;
            }
            var buffer = new StringTextBuffer(File.ReadAllText(path));
            ITagger<IErrorTag> tagger = new SqlDiagnosticsTaggerProvider().CreateTagger<IErrorTag>(buffer);
            var frame = new DispatcherFrame();
            bool tagged = false;
            tagger.TagsChanged += (_, __) => { tagged = true; frame.Continue = false; };
            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            Task.Delay(TimeSpan.FromSeconds(30)).ContinueWith(_ => dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)(() => frame.Continue = false)));
            Dispatcher.PushFrame(frame);
            if (!tagged)
            {
                Console.Error.WriteLine("The tagger raised no TagsChanged within 30 seconds.");
                return 1;
            }

            ITextSnapshot snapshot = buffer.CurrentSnapshot;
            foreach (ITagSpan<IErrorTag> tag in tagger.GetTags(new NormalizedSnapshotSpanCollection(new SnapshotSpan(snapshot, 0, snapshot.Length))))
            {
                TextPositions.ToLineColumn(snapshot.GetText(), tag.Span.Start, out int line, out int column);
                Console.WriteLine("{0}:{1}:{2}: {3}: {4}", path, line + 1, column + 1, tag.Tag.ErrorType, tag.Tag.ToolTipContent);
            }

            if (args.Contains("--show"))
            {
                // The tool window's WinForms content, as SSMS hosts it; it reads what the tagger published.
                var form = new Form { Text = LocalizationManager.T("Code Analysis"), Width = 900, Height = 400 };
                form.Controls.Add(new AnalysisResultsControl());
                // SSMS's UI thread runs the dispatcher and the WinForms messages in one loop; under Mono
                // they are two, so a form timer lets the dispatcher run what is queued (settings ticks, new tags).
                var pump = new Timer { Interval = 100, Enabled = true };
                pump.Tick += (_, __) =>
                {
                    var queued = new DispatcherFrame();
                    dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() => queued.Continue = false));
                    Dispatcher.PushFrame(queued);
                };
                Application.Run(form);
            }
            return 0;
        }
    }
}
