/*
 * Turns connection wizard fields into a SQL Server connection string and reads such a string back
 * into the wizard model. Build checks the required fields first and throws
 * InvalidOperationException on the first missing one, so no partial string is returned.
 * ParseIntoModel only ever yields Windows or SQL-login auth and never fills the password, so a
 * round trip loses the password.
 */
using DatabaseChat.DataContracts.Models;
using Microsoft.Data.SqlClient;

namespace DatabaseChat.Shared.Llm_Vector
{
    // Builder/services for wizards and config
    public class SqlServerConnectionStringBuilderService : IConnectionStringBuilderService
    {
        public bool CanHandle(string provider) => provider.Equals("sqlserver", StringComparison.OrdinalIgnoreCase);

        public string Build(ConnectionWizardModel model)
        {
            if (string.IsNullOrWhiteSpace(model.Server))
                throw new InvalidOperationException("Server is required.");
            if (string.IsNullOrWhiteSpace(model.Database))
                throw new InvalidOperationException("Database is required.");
            if (model.AuthMode == null)
                throw new InvalidOperationException("Authentication mode is required.");

            var builder = new SqlConnectionStringBuilder();
            // SQL Server takes the port after a comma, so server "db01" with port 1433 becomes
            // "db01,1433".
            builder.DataSource = model.Port is null ? model.Server : $"{model.Server},{model.Port}";
            builder.InitialCatalog = model.Database!;
            builder.Encrypt = model.Encrypt;
            builder.TrustServerCertificate = model.TrustServerCertificate;

            // Auth Mode is never empty
            switch (model.AuthMode.Value)
            {
                case AuthMode.WindowsIntegrated:
                    builder.IntegratedSecurity = true;
                    break;
                case AuthMode.SqlUsernamePassword:
                    // Credentials are checked only in this branch; the other modes ignore Username
                    // and Password.
                    if (string.IsNullOrWhiteSpace(model.Username))
                        throw new InvalidOperationException("Username is required.");
                    if (string.IsNullOrWhiteSpace(model.Password))
                        throw new InvalidOperationException("Password is required.");
                    builder.UserID = model.Username;
                    builder.Password = model.Password;
                    break;
                case AuthMode.ActiveDirectoryInteractive:
                    builder.Authentication = SqlAuthenticationMethod.ActiveDirectoryDefault;
                    // Never store AAD credentials
                    break;
                default:
                    throw new NotSupportedException($"Unsupported auth mode: {model.AuthMode}");
            }

            // Left unset when null, so the builder keeps its own default timeout.
            if (model.TimeoutSeconds is not null)
            {
                builder.ConnectTimeout = model.TimeoutSeconds.Value;
            }

            return builder.ConnectionString;
        }

        public void ParseIntoModel(string connectionString, ConnectionWizardModel model)
        {
            // The builder throws if the string contains a keyword it does not recognise.
            var b = new SqlConnectionStringBuilder(connectionString);

            model.Provider = model.Provider;
            model.Server = b.DataSource;
            model.Database = b.InitialCatalog;
            model.Encrypt = b.Encrypt;
            model.TrustServerCertificate = b.TrustServerCertificate;
            // ConnectTimeout always has a value, so TimeoutSeconds is filled even when the string
            // named no timeout.
            model.TimeoutSeconds = b.ConnectTimeout;
            // Anything without integrated security, including other Authentication settings, is
            // treated as a SQL login below.
            if(b.IntegratedSecurity)
            {
                model.AuthMode = AuthMode.WindowsIntegrated;
                model.Username = null;
                model.Password = null;
                return;
            }
            model.AuthMode = AuthMode.SqlUsernamePassword;
            model.Username = b.UserID;
            model.Password = null;
        }
    }
}
