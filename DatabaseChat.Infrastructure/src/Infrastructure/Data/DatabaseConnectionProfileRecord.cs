
/*
 * Holds what is needed to reach one database: an engine name, a connection string or server and
 * credentials, and a command timeout defaulting to 30 seconds.
 */
namespace DatabaseChat.Infrastructure.Data
{
    public class DatabaseConnectionProfileRecord
    {
        public string DatabaseType { get; set; } = string.Empty;
        public string? ServerName { get; set; }
        public string ConnectionString { get; set; } = string.Empty;
        public int CommandTimeoutSeconds { get; set; } = 30;
        public string? Sid { get; set; }
        public string? Username { get; set; }
        public string? Password { get; set; }
    }
}
