// Stand-in for SSMS's Microsoft.SqlServer.Management.UI.VSIntegration.ServiceCache (SqlPackageBase.dll).
// SSMS sets the automation model of its shell here; outside SSMS nothing does, so it stays null and
// callers fall back to Package.GetGlobalService(typeof(DTE)). ScriptFactory likewise stays null.
namespace Microsoft.SqlServer.Management.UI.VSIntegration
{
    public static class ServiceCache
    {
        public static object ExtensibilityModel { get; set; }

        /// <summary>SSMS's query window factory; null outside SSMS.</summary>
        public static Editors.IScriptFactory ScriptFactory { get; set; }
    }
}
