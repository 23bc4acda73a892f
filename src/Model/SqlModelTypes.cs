using System.Collections.Generic;

namespace MSSQLTool.Model
{
    internal enum SqlTokenKind
    {
        Keyword,
        Identifier,
        String,
        Number,
        Comment,
        Operator,
        Punctuation,
        // Older names for identifier tokens (plain, [bracketed], "quoted", @variable, #temp).
        Word = Identifier,
        Plain = Identifier
    }

    // The statement kind whose target object SqlTargetScanner reports.
    internal enum SqlTargetKind { None, Insert, Update, Delete, Merge, Exec, CreateTable, AlterTable, Index }

    // What the caret at the end of a WHERE/HAVING/ON condition expects next.
    internal enum SqlPredicateState { Unknown, OperandExpected, OperatorExpected, LogicalExpected, BetweenLowerBound }

    // Replaces Length characters at Start with Text; a length of 0 is an insertion.
    internal sealed class SqlTextChange
    {
        public SqlTextChange(int start, int length, string text)
        {
            Start = start;
            Length = length;
            Text = text ?? string.Empty;
        }

        public int Start { get; }
        public int Length { get; }
        public string Text { get; }
    }

    internal sealed class SqlRenamePlan
    {
        public bool Success;
        public string Error = string.Empty;
        public bool WholeDocument;
        public string OldName = string.Empty;
        public string NewName = string.Empty;
        public List<SqlTextChange> Changes = new List<SqlTextChange>();
    }
}
