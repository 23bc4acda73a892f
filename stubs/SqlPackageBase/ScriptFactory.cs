// Stand-in for SSMS's script factory types in SqlPackageBase.dll
// (Microsoft.SqlServer.Management.UI.VSIntegration.Editors): what SSMS reports about the active
// query window. Outside SSMS nothing implements them and ServiceCache.ScriptFactory stays null.
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;

namespace Microsoft.SqlServer.Management.UI.VSIntegration.Editors
{
    public interface IScriptFactory
    {
        /// <summary>The active query window's connection, or null when it has none.</summary>
        CurrentlyActiveWndConnectionInfo CurrentlyActiveWndConnectionInfo { get; }
    }

    public class CurrentlyActiveWndConnectionInfo
    {
        public UIConnectionInfo UIConnectionInfo { get; }
    }
}
