// Stand-in for SSMS's Microsoft.SqlServer.Management.Smo.RegSvrEnum.UIConnectionInfo
// (Microsoft.SqlServer.RegSvrEnum.dll): the connection a query window was opened with.
// Only SSMS fills it; here it exists so the calls compile.
using System.Collections.Specialized;

namespace Microsoft.SqlServer.Management.Smo.RegSvrEnum
{
    public sealed class UIConnectionInfo
    {
        public string ServerName { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        /// <summary>0 = Windows authentication, 1 = SQL Server authentication.</summary>
        public int AuthenticationType { get; set; }
        /// <summary>Named options such as "DATABASE".</summary>
        public NameValueCollection AdvancedOptions { get; } = new NameValueCollection();
    }
}
