/*
 * Defines the three severity levels a finding can carry, numbered Info 0 to Error 2.
 */
namespace MSSQLTool.Analysis
{
    internal enum AnalysisSeverity
    {
        Info,
        Warning,
        Error
    }
}
