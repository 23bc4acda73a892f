// Stand-in for the VS editor's ITextBuffer, the buffer SSMS's editor hands to MEF parts such as taggers.
// It holds a string: the members MSSQLTool's parts call (CurrentSnapshot, Properties, Changed) and Replace,
// by which a host edits, work on it; the others throw NotSupportedException.
using System;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool.Stubs
{
    public sealed class StringTextBuffer : ITextBuffer
    {
        public StringTextBuffer(string text) { CurrentSnapshot = new StringTextSnapshot(text); }

        public ITextSnapshot CurrentSnapshot { get; private set; }
        public PropertyCollection Properties { get; } = new PropertyCollection();
        public event EventHandler<TextContentChangedEventArgs> Changed;

        public ITextSnapshot Replace(Span replaceSpan, string replaceWith)
        {
            ITextSnapshot before = CurrentSnapshot;
            string text = before.GetText();
            CurrentSnapshot = new StringTextSnapshot(text.Substring(0, replaceSpan.Start) + replaceWith + text.Substring(replaceSpan.End));
            // Unlike the editor's buffer, Replace raises only Changed, never Changing,
            // ChangedHighPriority, ChangedLowPriority or PostChanged, and it does not check
            // read-only regions or an edit already in progress.
            Changed?.Invoke(this, new TextContentChangedEventArgs(before, CurrentSnapshot, EditOptions.None, null));
            return CurrentSnapshot;
        }

        public IContentType ContentType => throw new NotSupportedException();
        public bool EditInProgress => throw new NotSupportedException();
        public event EventHandler<SnapshotSpanEventArgs> ReadOnlyRegionsChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<TextContentChangedEventArgs> ChangedLowPriority { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<TextContentChangedEventArgs> ChangedHighPriority { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<TextContentChangingEventArgs> Changing { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler PostChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public event EventHandler<ContentTypeChangedEventArgs> ContentTypeChanged { add => throw new NotSupportedException(); remove => throw new NotSupportedException(); }
        public void ChangeContentType(IContentType newContentType, object editTag) => throw new NotSupportedException();
        public bool CheckEditAccess() => throw new NotSupportedException();
        public ITextEdit CreateEdit(EditOptions options, int? reiteratedVersionNumber, object editTag) => throw new NotSupportedException();
        public ITextEdit CreateEdit() => throw new NotSupportedException();
        public IReadOnlyRegionEdit CreateReadOnlyRegionEdit() => throw new NotSupportedException();
        /// <summary>
        /// Insert and Delete throw here, while the editor's buffer performs them as edits. On this
        /// stub, Replace is the only way to change the text.
        /// </summary>
        public ITextSnapshot Delete(Span deleteSpan) => throw new NotSupportedException();
        public NormalizedSpanCollection GetReadOnlyExtents(Span span) => throw new NotSupportedException();
        public ITextSnapshot Insert(int position, string text) => throw new NotSupportedException();
        public bool IsReadOnly(int position) => throw new NotSupportedException();
        public bool IsReadOnly(int position, bool isEdit) => throw new NotSupportedException();
        public bool IsReadOnly(Span span) => throw new NotSupportedException();
        public bool IsReadOnly(Span span, bool isEdit) => throw new NotSupportedException();
        public void TakeThreadOwnership() => throw new NotSupportedException();
    }
}
