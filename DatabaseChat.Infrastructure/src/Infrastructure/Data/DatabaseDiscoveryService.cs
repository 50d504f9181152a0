/*
 * Lists the databases reachable through a connection profile for many engines. GetDatabases
 * normalizes the profile's DatabaseType and sends the profile to one private lister per engine.
 * The SQL Server, PostgreSQL and MySQL listers first point the connection at a server-level
 * default database through their Ensure helpers. Oracle, DB2 and Firebird report only the database
 * the connection itself opens, and SQLite returns fixed names. Most listers run a catalog query
 * with the profile's CommandTimeoutSeconds and collect one column into a list. No state is kept
 * between calls, and every method except GetDatabases is static.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using DatabaseChat.Application.Interfaces;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;
using IBM.Data.Db2;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Snowflake.Data.Client;
using StackExchange.Redis;
using FirebirdSql.Data.FirebirdClient;

namespace DatabaseChat.Infrastructure.Data
{
    public class DatabaseDiscoveryService : IDatabaseDiscoveryService
    {
        /// <summary>
        /// Throws ArgumentNullException for a null profile and, through Normalize,
        /// ArgumentException for a blank DatabaseType. Matching ignores case and surrounding
        /// spaces. "npgsql", "postgresql" and "postgres" (mapped by Normalize) all reach the
        /// PostgreSQL lister, and "mariadb" shares the MySQL one. Exceptions thrown by the listers
        /// propagate to the caller.
        /// </summary>
        public async Task<List<string>> GetDatabases(DatabaseConnectionProfileRecord profile)
        {
            if (profile == null)
                throw new ArgumentNullException(nameof(profile));

            var databaseType = Normalize(profile.DatabaseType);
            // Returned only from the default branch, so an unknown type yields a one-item list
            // holding the original untrimmed text rather than an exception. For example,
            // "Cassandra" gives ["Unsupported database type: Cassandra"].
            var results = new List<string>
            {
                "Unsupported database type: " + profile.DatabaseType
            };

            switch (databaseType.ToLower())
            {
                case "sqlserver":
                    return await GetSqlServerDatabases(profile);
                case "npgsql":
                    return await GetPostgreSqlDatabases(profile);
                case "postgresql":
                    return await GetPostgreSqlDatabases(profile);
                case "oracle":
                    return await GetOracleDatabases(profile);
                case "mysql":
                    return await GetMySqlDatabases(profile);
                case "mariadb":
                    return await GetMySqlDatabases(profile);
                case "sqlite":
                    return await GetSqliteDatabases(profile);
                case "mongodb":
                    return await GetMongoDatabases(profile);
                case "redis":
                    return await GetRedisDatabases(profile);
                case "db2":
                    return await GetDb2DatabasesAsync(profile);
                case "snowflake":
                    return await GetSnowflakeDatabases(profile);
                case "firebird":
                    return await GetFirebirdDatabases(profile);
                default:
                    return results;
            }
        }

        private static async Task<List<string>> GetSqlServerDatabases(DatabaseConnectionProfileRecord profile)
        {
            // Connecting to master lets sys.databases be read whichever catalog the profile names.
            var connectionString = EnsureSqlServerMasterConnection(profile);
            SqlConnection connection = new SqlConnection(connectionString);
            try
            {
                await connection.OpenAsync();
            }
            catch
            {
                // If the first open fails for any reason, there is exactly one retry with every
                // case-sensitive "sqlserver" substring in the string replaced by "localhost". For
                // example, "Data Source=sqlserver,1433" becomes "Data Source=localhost,1433". If
                // the retry also fails, its exception propagates.
                connectionString = connectionString.Replace("sqlserver", "localhost");
                connection = new SqlConnection(connectionString);
                await connection.OpenAsync();
            }

            // Declared after the retry so that whichever connection actually opened is the one
            // disposed when the method returns.
            using var openConnection = connection;
            using var command = connection.CreateCommand();
            command.CommandTimeout = profile.CommandTimeoutSeconds;
            // database_id values 1 to 4 are the system databases (master, tempdb, model, msdb), so
            // only ONLINE user databases are returned, sorted by name.
            command.CommandText = """
                SELECT name
                FROM sys.databases
                WHERE database_id > 4
                  AND state_desc = 'ONLINE'
                ORDER BY name;
                """;

            using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();

            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        private static async Task<List<string>> GetPostgreSqlDatabases(DatabaseConnectionProfileRecord profile)
        {
            var connectionString = EnsurePostgresDefaultConnection(profile);
            using var connection = new NpgsqlConnection(connectionString);
            await connection.OpenAsync();

            // Template databases are excluded. The query runs against the postgres database chosen
            // by EnsurePostgresDefaultConnection.
            using var command = new NpgsqlCommand("""
                SELECT datname
                FROM pg_database
                WHERE datistemplate = false
                ORDER BY datname;
                """, connection);

            command.CommandTimeout = profile.CommandTimeoutSeconds;

            using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();

            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        private static async Task<List<string>> GetOracleDatabases(DatabaseConnectionProfileRecord profile)
        {
            // Uses the profile's connection string unchanged, so ServerName, Sid, Username and
            // Password are not consulted. The query returns the name of the database this session
            // is connected to, so the list normally holds one entry.
            using var connection = new OracleConnection(profile.ConnectionString);
            await connection.OpenAsync();

            using var command = new OracleCommand("""
                SELECT SYS_CONTEXT('USERENV', 'DB_NAME') AS DatabaseName
                FROM DUAL
                """, connection);

            command.CommandTimeout = profile.CommandTimeoutSeconds;

            using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();

            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        private static async Task<List<string>> GetSqliteDatabases(DatabaseConnectionProfileRecord profile)
        {
            // No connection is opened. Every SQLite connection has the schemas main and temp, so
            // these fixed names are returned whatever the profile contains.
            return new List<string> { "main", "temp" };
        }

        private static async Task<List<string>> GetMySqlDatabases(DatabaseConnectionProfileRecord profile)
        {
            var connectionString = EnsureMySqlDefaultConnection(profile);
            using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();

            // Filters out MySQL's four built-in schemas. MariaDB profiles reach this same query
            // through GetDatabases.
            using var command = new MySqlCommand("""
                SELECT SCHEMA_NAME
                FROM information_schema.SCHEMATA
                WHERE SCHEMA_NAME NOT IN (
                    'information_schema',
                    'mysql',
                    'performance_schema',
                    'sys'
                )
                ORDER BY SCHEMA_NAME;
                """, connection);

            command.CommandTimeout = profile.CommandTimeoutSeconds;

            using var reader = await command.ExecuteReaderAsync();
            var results = new List<string>();

            while (await reader.ReadAsync())
            {
                results.Add(reader.GetString(0));
            }

            return results;
        }

        private static async Task<List<string>> GetMongoDatabases(DatabaseConnectionProfileRecord profile)
        {
            var connectionString = !string.IsNullOrWhiteSpace(profile.ConnectionString)
                ? profile.ConnectionString
                : $"mongodb://{profile.ServerName}";

            var client = new MongoClient(connectionString);
            using var cursor = await client.ListDatabaseNamesAsync();
            return await cursor.ToListAsync();
        }

        private static async Task<List<string>> GetRedisDatabases(DatabaseConnectionProfileRecord profile)
        {
            // ConnectionString takes precedence; otherwise ServerName is passed to the multiplexer
            // as its configuration string. Having neither throws ArgumentException.
            var connectionString = !string.IsNullOrWhiteSpace(profile.ConnectionString)
                ? profile.ConnectionString
                : profile.ServerName ?? throw new ArgumentException("Redis requires ServerName or ConnectionString.");

            await using var redis = await ConnectionMultiplexer.ConnectAsync(connectionString);
            var endpoints = redis.GetEndPoints();

            if (endpoints.Length == 0)
                return new List<string>();

            // Only the first endpoint is queried, so with several endpoints the count comes from
            // that one server.
            var server = redis.GetServer(endpoints[0]);
            var results = new List<string>();

            try
            {
                // Redis logical databases are numbered, so a configured count n becomes the names
                // "0" to n-1. For example, databases = 16 yields "0" through "15".
                var configuration = await server.ConfigGetAsync("databases");

                foreach (var item in configuration)
                {
                    if (!string.Equals(item.Key, "databases", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // An unparsable value skips the entry. If no usable "databases" entry is
                    // found, the loop ends and the single default "0" below is returned.
                    if (!int.TryParse(item.Value, out var databaseCount))
                        continue;

                    for (var i = 0; i < databaseCount; i++)
                    {
                        results.Add(i.ToString());
                    }

                    return results;
                }
            }
            catch
            {
                // Some Redis deployments do not expose CONFIG, so fall back
                // to the standard logical database.
            }

            // Reached when CONFIG GET throws or gives no usable count; logical database 0 always
            // exists in Redis.
            results.Add("0");
            return results;
        }

        /// <summary>
        /// Parses any connection string generically, matching keys without regard to case. Returns
        /// the value's text, or null when the key is absent or its value is null. The DB2 lister
        /// uses it as a fallback source for the database name.
        /// </summary>
        private static string? GetConnectionStringValue(string connectionString, string key)
        {
            var builder = new DbConnectionStringBuilder
            {
                ConnectionString = connectionString
            };

            if (!builder.TryGetValue(key, out var value))
                return null;

            return value?.ToString();
        }

        private static async Task<List<string>> GetDb2DatabasesAsync(
            DatabaseConnectionProfileRecord profile,
            CancellationToken cancellationToken = default)
        {
            // An empty connection string returns an empty list, unlike the Snowflake and Firebird
            // listers, which throw.
            if (string.IsNullOrWhiteSpace(profile.ConnectionString))
                return new List<string>();

            try
            {
                await using var connection = new DB2Connection(profile.ConnectionString);
                await connection.OpenAsync(cancellationToken);

                // Prefers the name the provider reports for the open connection, then the
                // connection string's Database key. The result holds zero or one names.
                var database = connection.Database;

                if (string.IsNullOrWhiteSpace(database))
                {
                    database = GetConnectionStringValue(
                        profile.ConnectionString,
                        "Database");
                }

                return string.IsNullOrWhiteSpace(database)
                    ? new List<string>()
                    : new List<string> { database };
            }
            catch (Exception ex)
            {
                // Only the exception's message goes to the console, and callers receive an
                // ArgumentException with a fixed text for any failure inside the try, including
                // parsing.
                Console.WriteLine("GetDb2Database error: " + ex.Message);

                throw new ArgumentException(
                    "Cannot open the DB2 connection.");
            }
        }

        private static async Task<List<string>> GetSnowflakeDatabases(DatabaseConnectionProfileRecord profile)
        {
            // Unlike DB2, a missing connection string is an error here.
            if (string.IsNullOrWhiteSpace(profile.ConnectionString))
                throw new ArgumentException("Snowflake requires a connection string.");

            var results = new List<string>();

            try
            {
                using var connection = new SnowflakeDbConnection
                {
                    ConnectionString = profile.ConnectionString,
                };

                await connection.OpenAsync();

                var command = connection.CreateCommand();
                command.CommandText = "SHOW DATABASES;";
                command.CommandTimeout = profile.CommandTimeoutSeconds;

                using var reader = await command.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Column index 1 of the SHOW DATABASES output holds the database name; index 0
                    // holds the creation time.
                    results.Add(reader.GetString(1));
                }

                return results;
            }
            catch (Exception ex)
            {
                // Any failure while opening, executing or reading is logged and rethrown as an
                // ArgumentException with a fixed message.
                Console.WriteLine("GetSnowflakeDatabases error: " + ex.Message);
                throw new ArgumentException("Cannot open the Snowflake connection.");
            }
        }

        private static async Task<List<string>> GetFirebirdDatabases(DatabaseConnectionProfileRecord profile)
        {
            if (string.IsNullOrWhiteSpace(profile.ConnectionString))
                throw new ArgumentException("Firebird requires a connection string.");

            // Opening is bounded by a fixed 15-second token rather than CommandTimeoutSeconds.
            // Expiry surfaces through the general catch below as ArgumentException.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(15));

            await using var connection = new FbConnection(profile.ConnectionString);

            try
            {
                await connection.OpenAsync(cts.Token);
            }
            catch (FbException fbException)
            {
                Console.Write("Cannot open Firebird: " + fbException.ToString() + ")");
                throw new ArgumentException("Cannot open the Firebird connection.");
            }
            catch (Exception ex)
            {
                Console.Write("Cannot open Firebird exception: " + ex.ToString() + ")");
                throw new ArgumentException("Cannot open the Firebird connection.");
            }

            // Like DB2, reports only the database the connection opened, as a list of zero or one
            // names.
            var database = connection.Database;

            return !string.IsNullOrWhiteSpace(database)
                ? new List<string> { database }
                : new List<string>();
        }

        /// <summary>
        /// A public helper outside the GetDatabases path. It opens synchronously despite its async
        /// signature. An open failure is logged and thrown as ArgumentException rather than
        /// returned as false, so false comes only if the state is not Open after Open returns.
        /// </summary>
        public static async Task<bool> TestFirebirdConnectionAsync(string connectionString)
        {
            await using var connection = new FbConnection(connectionString);
            try
            {
                connection.Open();
            }
            catch (FbException fbException)
            {
                Console.Write("Firebird exception: " + fbException.ToString() + ")");
                throw new ArgumentException("Cannot open the Firebird connection when testing.");
            }
            catch (Exception ex)
            {
                Console.Write("Firebird exception: " + ex.ToString() + ")");
                throw new ArgumentException("Cannot open the Firebird connection when testing.");
            }

            return connection.State == ConnectionState.Open;
        }

        /// <summary>
        /// With a connection string, keeps the supplied settings but forces InitialCatalog to
        /// master. Without one, ServerName becomes required and the string is built from the
        /// profile fields with TrustServerCertificate set.
        /// </summary>
        private static string EnsureSqlServerMasterConnection(DatabaseConnectionProfileRecord profile)
        {
            if (!string.IsNullOrWhiteSpace(profile.ConnectionString))
            {
                var cs = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(profile.ConnectionString)
                {
                    InitialCatalog = "master"
                };

                if (!cs.ContainsKey("TrustServerCertificate"))
                    cs.TrustServerCertificate = true;

                return cs.ConnectionString;
            }

            if (string.IsNullOrWhiteSpace(profile.ServerName))
                throw new ArgumentException("SQL Server requires ServerName or ConnectionString.");

            var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder
            {
                DataSource = profile.ServerName,
                InitialCatalog = "master",
                TrustServerCertificate = true
            };

            // A non-empty Username selects SQL authentication, with a null Password sent as empty.
            // Otherwise integrated security is used and Password is ignored.
            if (!string.IsNullOrWhiteSpace(profile.Username))
            {
                builder.UserID = profile.Username;
                builder.Password = profile.Password ?? string.Empty;
                builder.IntegratedSecurity = false;
            }
            else
            {
                builder.IntegratedSecurity = true;
            }

            return builder.ConnectionString;
        }

        private static string EnsurePostgresDefaultConnection(DatabaseConnectionProfileRecord profile)
        {
            if (!string.IsNullOrWhiteSpace(profile.ConnectionString))
            {
                var cs = new NpgsqlConnectionStringBuilder(profile.ConnectionString)
                {
                    // Always use the built-in postgres database for listing
                    Database = "postgres"
                };

                return cs.ConnectionString;
            }

            // Without a connection string, ServerName is required, and missing credentials default
            // to user postgres with an empty password.
            if (string.IsNullOrWhiteSpace(profile.ServerName))
                throw new ArgumentException("PostgreSQL requires ServerName or ConnectionString.");

            var builder = new NpgsqlConnectionStringBuilder
            {
                Host = profile.ServerName,
                Database = "postgres",
                Username = profile.Username ?? "postgres",
                Password = profile.Password ?? string.Empty
            };

            return builder.ConnectionString;
        }

        private static string EnsureMySqlDefaultConnection(DatabaseConnectionProfileRecord profile)
        {
            // Without a connection string, ServerName is required and the string is built from
            // ServerName, Username and Password, with nulls as empty and no Database set.
            if (string.IsNullOrWhiteSpace(profile.ConnectionString))
            {
                if (string.IsNullOrWhiteSpace(profile.ServerName))
                    throw new ArgumentException("MySQL requires ServerName or ConnectionString.");

                return new MySqlConnectionStringBuilder
                {
                    Server = profile.ServerName,
                    UserID = profile.Username ?? string.Empty,
                    Password = profile.Password ?? string.Empty
                }.ConnectionString;
            }

            // A supplied connection string keeps all its settings except Database, which is
            // cleared.
            var builder = new MySqlConnectionStringBuilder(profile.ConnectionString)
            {
                // Avoid selecting a specific schema for SCHEMATA listing
                Database = string.Empty
            };

            return builder.ConnectionString;
        }

        /// <summary>
        /// Trims and lower-cases the type and maps the alias "postgres" to "postgresql". For
        /// example, " Postgres " becomes "postgresql" and " MySQL " becomes "mysql". Null or
        /// whitespace throws ArgumentException.
        /// </summary>
        private static string Normalize(string databaseType)
        {
            if (string.IsNullOrWhiteSpace(databaseType))
                throw new ArgumentException("DatabaseType is required.");

            return databaseType.Trim().ToLowerInvariant() == "postgres"
               ? "postgresql"
               : databaseType.Trim().ToLowerInvariant();
        }
    }
}
