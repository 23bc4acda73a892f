/*
 * Plain data holder for one editor diagnostic: a code, a message, and a text range given as offset
 * and length.
 */
namespace MSSQLTool.Completion
{
    internal sealed class SqlEditorDiagnostic
    {
        public string Code { get; set; }
        public string Message { get; set; }
        public int Offset { get; set; }
        public int Length { get; set; }
    }
}
