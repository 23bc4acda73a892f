using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.SqlServer.Management.Smo.RegSvrEnum;
using Microsoft.SqlServer.Management.UI.VSIntegration;

namespace MSSQLTool
{
    /// <summary>
    /// Reads the connection of the active query window from SSMS's script factory.
    /// </summary>
    internal static class ScriptFactoryAccess
    {
        /// <summary>A query window's connection, as the completion, preview and history code uses it.</summary>
        internal sealed class ConnectionInfo
        {
            public string ServerName { get; set; } = string.Empty;
            public string Database { get; set; } = string.Empty;
            public string DisplayName { get; set; } = string.Empty;

            /// <summary>The connection string with its secrets (password), as SSMS connected.</summary>
            public string FullConnectionString { get; set; } = string.Empty;

            public string AccessToken { get; set; }
            public Func<SqlAuthenticationParameters, CancellationToken, Task<SqlAuthenticationToken>> AccessTokenCallback { get; set; }
            public SqlCredential Credential { get; set; }

            /// <summary>
            /// A new, closed connection to <paramref name="database"/>, or to the connection's own
            /// database when it is null.
            /// </summary>
            public SqlConnection CreateSqlConnection(string database, bool trustServerCertificate)
            {
                var builder = new SqlConnectionStringBuilder(FullConnectionString);
                if (!string.IsNullOrEmpty(database)) builder.InitialCatalog = database;
                if (trustServerCertificate) builder.TrustServerCertificate = true;
                var connection = Credential == null
                    ? new SqlConnection(builder.ConnectionString)
                    : new SqlConnection(builder.ConnectionString, Credential);
                if (!string.IsNullOrEmpty(AccessToken)) connection.AccessToken = AccessToken;
                else if (AccessTokenCallback != null) connection.AccessTokenCallback = AccessTokenCallback;
                return connection;
            }
        }

        /// <summary>
        /// The active query window's connection, or null when there is none. With
        /// <paramref name="throwOnError"/> a failure to read SSMS propagates instead of giving
        /// null; <paramref name="logFailure"/> writes such a failure to the log (the callers that
        /// poll often pass false).
        /// </summary>
        public static ConnectionInfo GetCurrentConnectionInfo(bool throwOnError, bool logFailure)
        {
            try
            {
                return FromSsms();
            }
            catch (Exception ex)
            {
                if (logFailure) MSSQLToolPackage._logger?.Debug(ex, "The connection of the active query window could not be read.");
                if (throwOnError) throw;
                return null;
            }
        }

        // Kept apart so that a missing SSMS assembly fails inside the try above.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ConnectionInfo FromSsms()
        {
            UIConnectionInfo ui = ServiceCache.ScriptFactory?.CurrentlyActiveWndConnectionInfo?.UIConnectionInfo;
            if (ui == null || string.IsNullOrEmpty(ui.ServerName)) return null;

            string database = ui.AdvancedOptions?["DATABASE"] ?? string.Empty;
            var builder = new SqlConnectionStringBuilder
            {
                DataSource = ui.ServerName,
                ApplicationName = "MSSQLTool"
            };
            if (database.Length > 0) builder.InitialCatalog = database;
            // 0 is Windows authentication, 1 SQL Server authentication; the Entra ID kinds follow
            // SqlAuthenticationMethod's numbering.
            if (ui.AuthenticationType == 0)
            {
                builder.IntegratedSecurity = true;
            }
            else
            {
                builder.UserID = ui.UserName ?? string.Empty;
                if (!string.IsNullOrEmpty(ui.Password)) builder.Password = ui.Password;
                if (ui.AuthenticationType > 1 && Enum.IsDefined(typeof(SqlAuthenticationMethod), ui.AuthenticationType))
                    builder.Authentication = (SqlAuthenticationMethod)ui.AuthenticationType;
            }

            return new ConnectionInfo
            {
                ServerName = ui.ServerName,
                Database = database,
                DisplayName = database.Length == 0 ? ui.ServerName : ui.ServerName + " / " + database,
                FullConnectionString = builder.ConnectionString
            };
        }
    }
}
