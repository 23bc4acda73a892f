namespace MSSQLTool.Editor.Vs2022
{
    /// <summary>Told by AnalysisSettingsWatcher when the saved analysis settings change.</summary>
    internal interface IAnalysisSettingsListener
    {
        void OnAnalysisSettingsChanged();
    }
}
