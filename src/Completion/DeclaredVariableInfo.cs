/*
 * Holds one declared variable's name and type as two settable strings.
 */
namespace MSSQLTool.Completion
{
    internal sealed class DeclaredVariableInfo
    {
        public string Name { get; set; }
        public string Type { get; set; }
    }
}
