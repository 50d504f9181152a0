namespace DatabaseChat.Shared.Helpers;

using IBM.Data.Db2;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using MongoDB;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Snowflake.Data.Client;
using System.Data;
using System.Data.Common;

// <summary>Db2 connector helper for opening Db2 connections and executing commands.</summary> 

public class Db2ConnectorHelper
{
    // Constructor 
    public Db2ConnectorHelper() { }
    /// <summary>
    /// All SQL behaviour comes from SqlConnectorBase; this type only supplies the name and the Db2
    /// driver types.
    /// </summary>
    public sealed class Db2Connector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.Db2ConnectorOptions, DB2Connection, DB2Parameter>
    {
        // Constructor 
        public Db2Connector(IOptions<ConnectorsOptions.Db2ConnectorOptions> options, ILogger<Db2Connector> logger)
            : base(options) { }

        public override string Name => "db2";
    }
}

// <summary>MongoDB connector helper for opening MongoDB connections and executing commands.</summary>
public class MongoDbConnectorHelper
{
    public MongoDbConnectorHelper() { }

    // <summary>MongoDB connector helper for opening MongoDB connections and executing commands.</summary>
    public sealed class MongoConnector : IMongoConnector, IDataConnector
    {
        // MongoDB client
        private readonly MongoClient _client;
        // Connection settings
        private readonly ConnectorsOptions.MongoConnectorOptions _options;
        // Logger for connector activities
        private readonly ILogger<MongoConnector> _logger;

        // Constructor that initializes the MongoDB client using the provided connection settings and logger.
        public MongoConnector(IOptions<ConnectorsOptions.MongoConnectorOptions> options, ILogger<MongoConnector> logger)
        {
            // Options are read once here; later changes to the options object are not seen by this
            // client.
            _options = options.Value;
            _logger = logger;

            // Configure MongoDB client settings with connect and selection timeouts.
            var settings = MongoClientSettings.FromConnectionString(_options.ConnectionString);
            // The same seconds value caps both the socket connect and server selection, so an
            // unreachable server fails after about TimeoutSeconds.
            settings.ConnectTimeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
            settings.ServerSelectionTimeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);

            _client = new MongoClient(settings);
        }

        // <inheritdoc />
        public string Name => "mongodb";
        /// <summary>
        /// Reading SourceType always throws, so code that lists connectors by SourceType must not
        /// touch this one.
        /// </summary>
        public string SourceType => throw new NotSupportedException();

        // <inheritdoc />
        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            // Any failure, including bad credentials or a timeout, is logged and returned as false
            // instead of thrown.
            try
            {
                // Run a simple ping command to verify connectivity and credentials.
                await _client
                    .GetDatabase(_options.DatabaseName)
                    .RunCommandAsync<BsonDocument>(new BsonDocument("ping", 1), null, cancellationToken);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "MongoDB connection test failed.");
                Console.WriteLine($"MongoDB connection error: {ex.Message}");
                return false;
            }
        }

        // <inheritdoc />
        public async Task<IReadOnlyList<TDocument>> FindAsync<TDocument>(string collectionName, FilterDefinition<TDocument> filter, int limit = 100, CancellationToken cancellationToken = default)
        {
            var collection = GetCollection<TDocument>(collectionName);
            // At most limit documents are returned, 100 by default.
            return await collection.Find(filter).Limit(limit).ToListAsync(cancellationToken);
        }

        public async Task InsertOneAsync<TDocument>(string collectionName, TDocument document, CancellationToken cancellationToken = default)
        {
            var collection = GetCollection<TDocument>(collectionName);
            await collection.InsertOneAsync(document, null, cancellationToken);
        }

        /// <summary>
        /// Throws before any server call when DatabaseName is empty or whitespace.
        /// </summary>
        private IMongoCollection<TDocument> GetCollection<TDocument>(string collectionName)
        {
            if (string.IsNullOrWhiteSpace(_options.DatabaseName))
            {
                throw new InvalidOperationException("MongoDB database name is required.");
            }

            // Get or create the collection with the specified name using the configured database.
            return _client.GetDatabase(_options.DatabaseName).GetCollection<TDocument>(collectionName);
        }

        public Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }
    }
}

public class MySqlConnectorHelper
{
    public MySqlConnectorHelper() { }

    public sealed class MySqlDataConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.MySqlConnectorOptions, MySqlConnection, MySqlParameter>
    {
        // Constructor 
        public MySqlDataConnector(IOptions<ConnectorsOptions.MySqlConnectorOptions> options, ILogger<MySqlDataConnector> logger)
            : base(options) { }

        public override string Name => "mysql";
    }
}

public class OracleConnectorHelper
{
    public OracleConnectorHelper() { }
    
    /// <summary>
    /// Oracle binds named parameters with a colon prefix, so the base "@" rule is replaced.
    /// </summary>
    public sealed class OracleConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.OracleConnectorOptions, OracleConnection, OracleParameter>
    {
        public OracleConnector(IOptions<ConnectorsOptions.OracleConnectorOptions> options, ILogger<OracleConnector> logger)
            : base(options) { }

        public override string Name => "oracle";

        protected override string NormalizeParameterName(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // "@id" and "id" both become ":id"; a name already starting with ":" is kept as is.
            return name.StartsWith(":", StringComparison.Ordinal) ? name : $":{name.TrimStart('@', ':')}";
        }
    }
}


/// <summary>
/// Runs the request as a reader and returns every row; failures come back as a Fail result, never
/// as an exception.
/// </summary>
public sealed class PostgresConnector : IDataConnector
{
    public string SourceType => "Postgres";
    
    public async Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new NpgsqlConnection(request.ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = request.CommandText;
            cmd.CommandTimeout = request.TimeoutSeconds;

            foreach (var kv in request.Parameters)
                cmd.Parameters.AddWithValue(kv.Key.TrimStart('@'), kv.Value ?? System.DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();

            while (await reader.ReadAsync(ct))
            {
                // Column lookups ignore case; when two columns share a name, differing only in
                // case or not, the later one overwrites the earlier.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    row[reader.GetName(i)] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }

            // A command that returns no rows still gives Ok with an empty list.
            return QueryHelper.QueryResult.Ok(request.SourceName, rows);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"PostgreSQL connection error: {ex.Message}");
            return QueryHelper.QueryResult.Fail(request.SourceName, ex.Message);
        }
    }
}

public class QueryHelper
{
    public QueryHelper() { }

    public sealed class QueryRequest
    {
        public string SourceName { get; init; } = "";
        public string SourceType { get; init; } = "";
        public string ConnectionString { get; init; } = "";
        public string CommandText { get; init; } = "";
        public Dictionary<string, object?> Parameters { get; init; } = new();
        /// <summary>
        /// Default command timeout in seconds when the caller sets none.
        /// </summary>
        public int TimeoutSeconds { get; init; } = 15;
    }

    public sealed class QueryResult
    {
        public string SourceName { get; init; } = "";
        public bool Success { get; init; }
        public List<Dictionary<string, object?>> Rows { get; init; } = new();
        public string? ErrorMessage { get; init; }

        public static QueryResult Ok(string sourceName, List<Dictionary<string, object?>> rows) =>
            new()
            {
                SourceName = sourceName,
                Success = true,
                Rows = rows
            };

        public static QueryResult Fail(string sourceName, string error) =>
            new()
            {
                SourceName = sourceName,
                Success = false,
                ErrorMessage = error
            };
    }
}

public class SnowflakeConnectorHelper
{
    public SnowflakeConnectorHelper() { }

    public sealed class SnowflakeConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.SnowflakeConnectorOptions, SnowflakeDbConnection, SnowflakeDbParameter>
    {
        // Constructor 
        public SnowflakeConnector(IOptions<ConnectorsOptions.SnowflakeConnectorOptions> options, ILogger<SnowflakeConnector> logger)
            : base(options) { }

        public override string Name => "snowflake";
    }
}

public class SqlConnectorBaseHelper
{
    public SqlConnectorBaseHelper() { }

    /// <summary>
    /// Shared ADO.NET logic for the SQL connectors; each call opens its own connection and disposes
    /// it when done.
    /// </summary>
    public abstract class SqlConnectorBase<TOptions, TConnection, TParameter> :
        ISqlConnector, IDataConnector
            where TOptions : ConnectorsOptions.SqlConnectorOptionsBase
            where TConnection : DbConnection, new()
            where TParameter : DbParameter, new()
    {
        private readonly TOptions _options;

        protected SqlConnectorBase(IOptions<TOptions> options)
        {
            _options = options.Value;
        }

        public abstract string Name { get; }
        protected TOptions Options => _options;
        /// <summary>
        /// Reading SourceType always throws for every connector built on this base.
        /// </summary>
        public string SourceType => throw new NotSupportedException();

        public virtual async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            try
            {
                // The connection is not disposed here, and if OpenAsync throws it is not closed
                // either.
                var connection = CreateConnection();
                await connection.OpenAsync(cancellationToken);
                await connection.CloseAsync();
                return true;
            }
            catch (Exception ex) { Console.WriteLine($"Test Connection Async error: {ex.Message}"); return false; }
        }

        public virtual async Task<DataTable> ExecuteQueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);

            await using var reader = await command.ExecuteReaderAsync(cancellationToken);
            var table = new DataTable();
            // DataTable.Load reads the whole result set into memory before returning.
            table.Load(reader);
            return table;
        }

        public virtual async Task<int> ExecuteNonQueryAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);

            return await command.ExecuteNonQueryAsync(cancellationToken);
        }

        public virtual async Task<object?> ExecuteScalarAsync(string sql, IReadOnlyDictionary<string, object?>? parameters = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(sql);

            await using var connection = CreateConnection();
            await connection.OpenAsync(cancellationToken);

            await using var command = CreateCommand(connection, sql, parameters);

            return await command.ExecuteScalarAsync(cancellationToken);
        }

        protected virtual TConnection CreateConnection()
        {
            return new TConnection
            {
                ConnectionString = _options.ConnectionString
            };
        }

        protected virtual DbCommand CreateCommand(DbConnection connection, string sql, IReadOnlyDictionary<string, object?>? parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            command.CommandType = CommandType.Text;
            // Timeout comes from options (30 seconds by default), not from the caller.
            command.CommandTimeout = _options.CommandTimeoutSeconds;

            // A null dictionary means a command with no parameters.
            if (parameters is null)
            {
                return command;
            }

            foreach (var parameter in parameters)
            {
                command.Parameters.Add(CreateParameter(parameter.Key, parameter.Value));
            }

            return command;
        }

        protected virtual DbParameter CreateParameter(string name, object? value)
        {
            var parameter = new TParameter
            {
                ParameterName = NormalizeParameterName(name),
                Value = value ?? DBNull.Value
            };

            return parameter;
        }

        protected virtual string NormalizeParameterName(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // "id" and ":id" become "@id"; names already starting with "@" are kept as is.
            return name.StartsWith("@", StringComparison.Ordinal) ? name : $"@{name.TrimStart('@', ':')}";
        }

        /// <summary>
        /// Always throws; callers of these connectors use ExecuteQueryAsync and related methods.
        /// </summary>
        public Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }
    }
}

/// <summary>
/// Same row mapping as PostgresConnector, but parameter names are passed as given, prefix included.
/// </summary>
public class SqlServerConnectorHelper : IDataConnector
{
    public string SourceType => "SqlServer";

    public async Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new SqlConnection(request.ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = request.CommandText;
            cmd.CommandTimeout = request.TimeoutSeconds;

            foreach (var kv in request.Parameters)
                cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? System.DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();

            while (await reader.ReadAsync(ct))
            {
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                    row[reader.GetName(i)] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
                rows.Add(row);
            }

            return QueryHelper.QueryResult.Ok(request.SourceName, rows);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"Sql Server Connection error: {ex.Message}");
            return QueryHelper.QueryResult.Fail(request.SourceName, ex.Message);
        }
    }
}
