/*
 * Runs read-only SQL against one configured database connection. ExecuteSelectAsync first checks
 * the text with SqlSafetyValidator.ValidateSelectOnly and returns its error as a failed
 * QueryResult. Both public entry points then share DispatchAsync, which picks a provider-specific
 * connector helper from the connection's database type and returns that helper's result unchanged.
 * The connection label is fixed at construction, and a fresh helper is built on every call.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.Helpers;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;

namespace DatabaseChat.Infrastructure.Data.SqlValidation.Services
{
    public class ReadOnlyQueryService
    {
        /// <summary>
        /// May be null; a null label or a null DatabaseType makes every query fail with the
        /// unsupported-provider result rather than throwing.
        /// </summary>
        private readonly ConnectionLabel? _databaseConnectionType;

        public ReadOnlyQueryService(ConnectionLabel? databaseConnectionType)
        {
            _databaseConnectionType = databaseConnectionType;
        }

        public async Task<QueryResult> ExecuteSelectAsync(string sql, CancellationToken cancellationToken = default)
        {
            var (ok, error) = SqlSafetyValidator.ValidateSelectOnly(sql);
            // Rejected SQL never reaches a database; the validator's error text is passed back as
            // the failure message.
            if (!ok) return new QueryResult { Success = false, ErrorMessage = error };
            return await DispatchAsync(sql, cancellationToken);
        }

        // Used when the SQL has already been validated.
        // Skips re-validation so rewritten SQL is accepted.
        public Task<QueryResult> ExecutePreValidatedSelectAsync(string sql, CancellationToken cancellationToken = default)
            => DispatchAsync(sql, cancellationToken);

        private async Task<QueryResult> DispatchAsync(string sql, CancellationToken cancellationToken)
        {
            // The type is lower-cased and stripped of spaces before matching, so "SQL Server"
            // becomes "sqlserver" and "Postgre SQL" becomes "postgresql"; a null label or null
            // type yields a null switch value, which falls to default.
            switch (_databaseConnectionType?.DatabaseType?.ToLower().Replace(" ", ""))
            {
                case "sqlserver":
                    // Reaching any case means the switch value was non-null, so the label is
                    // non-null and the null-forgiving operator holds.
                    var sqlServerConnector = new SqlServerConnectorHelper(_databaseConnectionType!);
                    return await sqlServerConnector.ExecuteAsync(sql, cancellationToken);
                case "postgresql":
                    var postgresConnector = new PostgresConnectorHelper(_databaseConnectionType!);
                    return await postgresConnector.ExecuteAsync(sql, cancellationToken);
                case "mysql":
                    var mySqlConnector = new MySqlConnectorHelper(_databaseConnectionType!);
                    return await mySqlConnector.ExecuteAsync(sql, cancellationToken);
                case "oracle":
                    var oracleConnector = new OracleConnectorHelper(_databaseConnectionType!);
                    return await oracleConnector.ExecuteAsync(sql, cancellationToken);
                case "mongodb":
                    var mongoDbConnector = new MongoDbConnectorHelper(_databaseConnectionType!);
                    return await mongoDbConnector.ExecuteAsync(sql, cancellationToken);
                case "db2":
                    var db2Connector = new Db2ConnectorHelper(_databaseConnectionType!);
                    return await db2Connector.ExecuteAsync(sql, cancellationToken);
                case "snowflake":
                    var snowflakeConnector = new SnowflakeConnectorHelper(_databaseConnectionType!);
                    return await snowflakeConnector.ExecuteAsync(sql, cancellationToken);
                case "firebird":
                    var firebirdConnector = new FirebirdConnectorHelper(_databaseConnectionType!);
                    return await firebirdConnector.ExecuteAsync(sql, cancellationToken);
                case "sqlite":
                    var sqliteConnector = new SqliteConnectorHelper(_databaseConnectionType!);
                    return await sqliteConnector.ExecuteAsync(sql, cancellationToken);
                default:
                    // Echoes the raw, unnormalised type in the message; a null type prints as an
                    // empty name.
                    return new QueryResult { Success = false, ErrorMessage = $"Unsupported database provider: {_databaseConnectionType?.DatabaseType}" };
            }
        }
    }
}
