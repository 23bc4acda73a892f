namespace MSSQLTool
{
    /// <summary>
    /// One value per bit of ModuleLogSettings' mask (0..8); General is the fallback at index 0.
    /// </summary>
    internal enum LogModule
    {
        General = 0,
        Completion = 1,
        QueryTabs = 2,
        QueryTextHistory = 3,
        ExecutionHistory = 4,
        MetadataCache = 5,
        ResultGrid = 6,
        QueryTemplates = 7,
        Highlight = 8
    }

    internal enum RuntimeLogLevel
    {
        Info,
        Warn,
        Error
    }
}
