namespace DatabaseChat.Infrastructure.Data.Helpers;
public class ConnectorsOptions
{
    public abstract class SqlConnectorOptionsBase
    {
        public string ConnectionString { get; set; } = string.Empty;
        public int CommandTimeoutSeconds { get; set; } = 30;
    }

    public sealed class OracleConnectorOptions : SqlConnectorOptionsBase;
    public sealed class MySqlConnectorOptions : SqlConnectorOptionsBase;
    public sealed class Db2ConnectorOptions : SqlConnectorOptionsBase;
    public sealed class SnowflakeConnectorOptions : SqlConnectorOptionsBase;

    public sealed class MongoConnectorOptions
    {
        public string ConnectionString { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        public int TimeoutSeconds { get; set; } = 30;
    }
}
