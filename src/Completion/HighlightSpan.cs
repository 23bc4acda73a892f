namespace MSSQLTool.Completion
{
    /// <summary>A match range given by its start and length.</summary>
    internal sealed class HighlightSpan
    {
        /// <summary>
        /// Start and Length count characters in the displayed text.
        /// </summary>
        public int Start;
        public int Length;
    }
}
