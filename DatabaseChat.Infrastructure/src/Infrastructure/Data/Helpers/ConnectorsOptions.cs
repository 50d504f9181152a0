/*
 * Holds the settings objects the connectors take: one shared shape for the SQL connectors and a
 * separate one for MongoDB, which adds a database name.
 */
namespace DatabaseChat.Infrastructure.Data.Helpers;

public class ConnectorsOptions
{
    public ConnectorsOptions() { }

    /// <summary>
    /// Every SQL connector options type derives from this; the empty subclasses only tell the
    /// generic connectors apart.
    /// </summary>
    public abstract class SqlConnectorOptionsBase
    {
        public string ConnectionString { get; set; } = string.Empty;
        public int CommandTimeoutSeconds { get; set; } = 30;
    }

    public sealed class OracleConnectorOptions : SqlConnectorOptionsBase { }
    public sealed class MySqlConnectorOptions : SqlConnectorOptionsBase { }
    public sealed class Db2ConnectorOptions : SqlConnectorOptionsBase { }
    public sealed class SnowflakeConnectorOptions : SqlConnectorOptionsBase { }
    public sealed class FirebirdConnectorOptions : SqlConnectorOptionsBase { }
    public sealed class SqliteConnectorOptions : SqlConnectorOptionsBase { }

    public sealed class MongoConnectorOptions
    {
        public string ConnectionString { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        /// <summary>
        /// MongoConnector uses this for both the connect timeout and the server-selection timeout.
        /// </summary>
        public int TimeoutSeconds { get; set; } = 30;
    }
}
