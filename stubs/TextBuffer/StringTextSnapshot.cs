// Stand-in for the VS editor's ITextSnapshot, one unchanging version of a StringTextBuffer's text.
// The members MSSQLTool's parts and the editor's SnapshotSpan call (Length, GetText()) work on the
// string; the others throw NotSupportedException.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;

namespace MSSQLTool.Stubs
{
    public sealed class StringTextSnapshot : ITextSnapshot
    {
        private readonly string text;

        public StringTextSnapshot(string text) { this.text = text; }

        public int Length => text.Length;
        public string GetText() => text;

        /// <summary>
        /// A snapshot from the editor returns its buffer, content type and version. This stub
        /// throws for each of them.
        /// </summary>
        public ITextBuffer TextBuffer => throw new NotSupportedException();
        public IContentType ContentType => throw new NotSupportedException();
        public ITextVersion Version => throw new NotSupportedException();
        public int LineCount => throw new NotSupportedException();
        public char this[int position] => throw new NotSupportedException();
        /// <summary>
        /// GetText over a span or a range throws here, although a real snapshot returns that part
        /// of its text. Only the whole text can be read from this stub.
        /// </summary>
        public string GetText(Span span) => throw new NotSupportedException();
        public string GetText(int startIndex, int length) => throw new NotSupportedException();
        public IEnumerable<ITextSnapshotLine> Lines => throw new NotSupportedException();
        public char[] ToCharArray(int startIndex, int length) => throw new NotSupportedException();
        public void CopyTo(int sourceIndex, char[] destination, int destinationIndex, int count) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingPoint CreateTrackingPoint(int position, PointTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(Span span, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode) => throw new NotSupportedException();
        public ITrackingSpan CreateTrackingSpan(int start, int length, SpanTrackingMode trackingMode, TrackingFidelityMode trackingFidelity) => throw new NotSupportedException();
        public ITextSnapshotLine GetLineFromLineNumber(int lineNumber) => throw new NotSupportedException();
        public ITextSnapshotLine GetLineFromPosition(int position) => throw new NotSupportedException();
        public int GetLineNumberFromPosition(int position) => throw new NotSupportedException();
        public void Write(TextWriter writer, Span span) => throw new NotSupportedException();
        public void Write(TextWriter writer) => throw new NotSupportedException();
    }
}
