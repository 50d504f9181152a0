/*
 * Runs SQL or mongosh text against one data source per helper and returns the result shape the
 * read-only query path consumes. Each helper keeps the ConnectionLabel given to its constructor.
 * The Db2, MySQL, Oracle, Snowflake, Firebird and SQLite helpers build a new nested connector on
 * each call from default options plus that label, and delegate to the shared SqlConnectorBase. The
 * Postgres and SQL Server helpers open their own connection per call and read every row into
 * case-insensitive column dictionaries. The MongoDB helper takes the database name from the
 * connection URI, and reports failures as unsuccessful results instead of throwing, as Postgres
 * and SQL Server do.
 */
namespace DatabaseChat.Infrastructure.Data.Helpers;

using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using FirebirdSql.Data.FirebirdClient;
using IBM.Data.Db2;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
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
    /// <summary>
    /// Label passed unchanged to each Db2Connector that ExecuteAsync builds; only the one-argument
    /// constructor sets it.
    /// </summary>
    private readonly ConnectionLabel _databaseConnectionType;

    // Constructor 
    public Db2ConnectorHelper() { }
    public Db2ConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Db2";

    /// <summary>
    /// Creates a new Db2Connector on every call, so no connector state survives between queries.
    /// The options object is a fresh default (empty connection string, 30-second timeout), which
    /// leaves the label as the only caller-supplied connection input.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new Db2Connector(Options.Create(new ConnectorsOptions.Db2ConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);

    /// <summary>
    /// Binds the generic base to the Db2 options type, DB2Connection and DB2Parameter, and
    /// overrides only Name.
    /// </summary>
    public sealed class Db2Connector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.Db2ConnectorOptions, DB2Connection, DB2Parameter>
    {
        // Constructor 
        public Db2Connector(IOptions<ConnectorsOptions.Db2ConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "db2";
    }
}

// <summary>MongoDB connector helper for opening MongoDB connections and executing commands.</summary>
public class MongoDbConnectorHelper
{
    /// <summary>
    /// ExecuteAsync reads only its connection string.
    /// </summary>
    private readonly ConnectionLabel _databaseConnectionType;

    public MongoDbConnectorHelper() { }
    public MongoDbConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "MongoDb";

    /// <summary>
    /// Runs a mongosh statement such as db.orders.find({...}) on the database the connection
    /// string names.
    /// </summary>
    public async Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default)
    {
        // Everything from URI parsing to result conversion sits inside one try, so a malformed
        // URI, a failing statement or a cancellation all come back as Success = false with the
        // exception message.
        try
        {
            var uri = (_databaseConnectionType.ConnectionString ?? string.Empty).Trim().TrimEnd(';');
            var helper = new MongoQueryHelper("mongodb", uri, new MongoUrl(uri).DatabaseName);
            // The whole statement text travels in Operation; nothing here parses it.
            var documents = await helper.ExecuteAsync(new MongoQuery { Operation = sql }, ct);
            return helper.ToQueryResult(documents);
        }
        catch (Exception ex)
        {
            // The console gets the message, and the same text is returned to the caller.
            Console.WriteLine($"MongoDB connection error: {ex.Message}");
            return new QueryResult { Success = false, ErrorMessage = ex.Message };
        }
    }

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
            // Options are read once, so later changes to the bound options don't reach this
            // client.
            _options = options.Value;
            _logger = logger;

            // Configure MongoDB client settings with connect and selection timeouts.
            var settings = MongoClientSettings.FromConnectionString(_options.ConnectionString);
            // The initial connect and server selection both use TimeoutSeconds, which defaults to
            // 30.
            settings.ConnectTimeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);
            settings.ServerSelectionTimeout = TimeSpan.FromSeconds(_options.TimeoutSeconds);

            // One client per connector, reused by every call.
            _client = new MongoClient(settings);
        }

        // <inheritdoc />
        public string Name => "mongodb";
        public string SourceType => throw new NotSupportedException();

        // <inheritdoc />
        public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
        {
            // Returns false instead of throwing on any failure, cancellation included, after
            // logging it and writing it to the console.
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
            // Throws InvalidOperationException through GetCollection when no database name is
            // configured, before any server call.
            var collection = GetCollection<TDocument>(collectionName);
            // Limit caps the list: with the default 100, a filter matching 500 documents returns
            // 100 of them. In MongoDB a limit of 0 means no limit.
            return await collection.Find(filter).Limit(limit).ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Makes the same database-name check as FindAsync; write options stay null, so driver
        /// defaults apply.
        /// </summary>
        public async Task InsertOneAsync<TDocument>(string collectionName, TDocument document, CancellationToken cancellationToken = default)
        {
            var collection = GetCollection<TDocument>(collectionName);
            await collection.InsertOneAsync(document, null, cancellationToken);
        }

        private IMongoCollection<TDocument> GetCollection<TDocument>(string collectionName)
        {
            // Blank or whitespace names are rejected here, so every collection access fails the
            // same way.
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
    private readonly ConnectionLabel _databaseConnectionType;

    public MySqlConnectorHelper() { }
    public MySqlConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "MySql";

    /// <summary>
    /// Builds a new MySqlDataConnector per call from default options; the stored label supplies the
    /// connection.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new MySqlDataConnector(Options.Create(new ConnectorsOptions.MySqlConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);

    public sealed class MySqlDataConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.MySqlConnectorOptions, MySqlConnection, MySqlParameter>
    {
        // Constructor 
        public MySqlDataConnector(IOptions<ConnectorsOptions.MySqlConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "mysql";
    }
}

public class OracleConnectorHelper
{
    private readonly ConnectionLabel _databaseConnectionType;

    public OracleConnectorHelper() { }
    public OracleConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Oracle";

    /// <summary>
    /// Builds a new OracleConnector per call from default options and the stored label.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new OracleConnector(Options.Create(new ConnectorsOptions.OracleConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);
    
    public sealed class OracleConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.OracleConnectorOptions, OracleConnection, OracleParameter>
    {
        public OracleConnector(IOptions<ConnectorsOptions.OracleConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "oracle";

        /// <summary>
        /// Oracle binds by colon-prefixed names, so this override turns names into that form.
        /// </summary>
        protected override string NormalizeParameterName(string name)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            // ":id" stays ":id"; "@id" and "id" both become ":id". "@:id" also becomes ":id",
            // because TrimStart removes any mix of leading @ and colons. Null, empty or whitespace
            // names throw ArgumentException on the line above.
            return name.StartsWith(":", StringComparison.Ordinal) ? name : $":{name.TrimStart('@', ':')}";
        }
    }
}


/// <summary>
/// Implements IDataConnector directly instead of using SqlConnectorBase. It has no parameterless
/// constructor, so it always holds a label.
/// </summary>
public sealed class PostgresConnectorHelper : IDataConnector
{
    private readonly ConnectionLabel _databaseConnectionType;

    public PostgresConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Postgres";

    /// <summary>
    /// Wraps the SQL in a request with no parameters, taking alias, connection string and timeout
    /// from the label, then flattens the reply to the validation-layer result.
    /// </summary>
    public async Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        (await ExecuteAsync(QueryHelper.QueryRequest.From(_databaseConnectionType, SourceType, sql), ct)).ToQueryResult();
    
    /// <summary>
    /// Opens and disposes its own connection per call; the await using declarations release reader,
    /// command and connection in reverse order when the method exits, including on exceptions.
    /// </summary>
    public async Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
    {
        try
        {
            await using var conn = new NpgsqlConnection(request.ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            cmd.CommandText = request.CommandText;
            cmd.CommandTimeout = request.TimeoutSeconds;

            // A leading @ is stripped, so "@id" binds as "id". Null values become DBNull so they
            // bind as SQL NULL.
            foreach (var kv in request.Parameters)
                cmd.Parameters.AddWithValue(kv.Key.TrimStart('@'), kv.Value ?? System.DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();

            while (await reader.ReadAsync(ct))
            {
                // Case-insensitive keys let callers read "Id" or "id" alike. Duplicate column
                // names collapse: SELECT a.id, b.id keeps one "id" entry holding b.id, the later
                // column.
                var row = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    // A database NULL is stored as C# null, not DBNull.
                    row[reader.GetName(i)] = await reader.IsDBNullAsync(i, ct) ? null : reader.GetValue(i);
                }
                rows.Add(row);
            }

            // All rows are buffered in memory before returning; an empty result set gives Success
            // with zero rows.
            return QueryHelper.QueryResult.Ok(request.SourceName, rows);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"PostgreSQL connection error: {ex.Message}");
            // Any exception, cancellation included, becomes a failed result carrying the alias and
            // the message.
            return QueryHelper.QueryResult.Fail(request.SourceName, ex.Message);
        }
    }
}

public class QueryHelper
{
    public QueryHelper() { }

    /// <summary>
    /// Input to IDataConnector.ExecuteAsync; its properties are init-only, so a built request
    /// cannot change.
    /// </summary>
    public sealed class QueryRequest
    {
        public string SourceName { get; init; } = "";
        public string SourceType { get; init; } = "";
        public string ConnectionString { get; init; } = "";
        public string CommandText { get; init; } = "";
        /// <summary>
        /// Keys may carry a prefix; each connector decides whether to strip it.
        /// </summary>
        public Dictionary<string, object?> Parameters { get; init; } = new();
        /// <summary>
        /// The 15-second default applies only to requests built without From, which copies the
        /// label's CommandTimeoutSeconds.
        /// </summary>
        public int TimeoutSeconds { get; init; } = 15;

        /// <summary>
        /// A null alias or connection string maps to an empty string, and Parameters stays empty.
        /// </summary>
        public static QueryRequest From(ConnectionLabel connection, string sourceType, string sql) =>
            new()
            {
                SourceName = connection.Alias ?? "",
                SourceType = sourceType,
                ConnectionString = connection.ConnectionString ?? "",
                CommandText = sql,
                TimeoutSeconds = connection.CommandTimeoutSeconds
            };
    }

    /// <summary>
    /// ToQueryResult passes the same Rows list instance on and takes column names from the first
    /// row. An empty result therefore yields no columns, and a null ErrorMessage becomes an empty
    /// string.
    /// </summary>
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

        /// <summary>
        /// Rows stays an empty list, so a converted failure has no columns.
        /// </summary>
        public static QueryResult Fail(string sourceName, string error) =>
            new()
            {
                SourceName = sourceName,
                Success = false,
                ErrorMessage = error
            };

        /// <summary>
        /// The form the read-only query path returns; the columns are those of the first row.
        /// </summary>
        public SqlValidation.Results.QueryResult ToQueryResult() =>
            new()
            {
                Success = Success,
                ErrorMessage = ErrorMessage ?? string.Empty,
                Columns = Rows.FirstOrDefault()?.Keys.ToList() ?? new List<string>(),
                Rows = Rows
            };
    }
}

public class SnowflakeConnectorHelper
{
    private readonly ConnectionLabel _databaseConnectionType;

    public SnowflakeConnectorHelper() { }
    public SnowflakeConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Snowflake";

    /// <summary>
    /// Builds a new SnowflakeConnector per call from default options and the stored label.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new SnowflakeConnector(Options.Create(new ConnectorsOptions.SnowflakeConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);

    public sealed class SnowflakeConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.SnowflakeConnectorOptions, SnowflakeDbConnection, SnowflakeDbParameter>
    {
        // Constructor 
        public SnowflakeConnector(IOptions<ConnectorsOptions.SnowflakeConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "snowflake";
    }
}

/// <summary>
/// Has no parameterless constructor, so a label is always supplied.
/// </summary>
public class FirebirdConnectorHelper
{
    private readonly ConnectionLabel _databaseConnectionType;

    public FirebirdConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Firebird";

    /// <summary>
    /// Builds a new FirebirdConnector per call from default options and the stored label.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new FirebirdConnector(Options.Create(new ConnectorsOptions.FirebirdConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);

    public sealed class FirebirdConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.FirebirdConnectorOptions, FbConnection, FbParameter>
    {
        public FirebirdConnector(IOptions<ConnectorsOptions.FirebirdConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "firebird";
    }
}

public class SqliteConnectorHelper
{
    private readonly ConnectionLabel _databaseConnectionType;

    public SqliteConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "Sqlite";

    /// <summary>
    /// Builds a new SqliteConnector per call from default options and the stored label.
    /// </summary>
    public Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        new SqliteConnector(Options.Create(new ConnectorsOptions.SqliteConnectorOptions()), _databaseConnectionType).ExecuteAsync(sql, ct);

    public sealed class SqliteConnector : SqlConnectorBaseHelper.SqlConnectorBase<ConnectorsOptions.SqliteConnectorOptions, SqliteConnection, SqliteParameter>
    {
        public SqliteConnector(IOptions<ConnectorsOptions.SqliteConnectorOptions> options, ConnectionLabel databaseConnectionType)
            : base(options, databaseConnectionType) { }

        public override string Name => "sqlite";
    }
}

public partial class SqlConnectorBaseHelper
{
    public SqlConnectorBaseHelper() { }

    public abstract partial class SqlConnectorBase<TOptions, TConnection, TParameter> :
        ISqlConnector, IDataConnector
            where TOptions : ConnectorsOptions.SqlConnectorOptionsBase
            where TConnection : DbConnection, new()
            where TParameter : DbParameter, new()
    {
        public string SourceType => throw new NotSupportedException();

        /// <summary>
        /// Always throws; callers of these connectors use ExecuteAsync(sql) or ExecuteQueryAsync and
        /// related methods.
        /// </summary>
        public Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
        {
            throw new NotSupportedException();
        }
    }
}

/// <summary>
/// Same row mapping as PostgresConnectorHelper, but parameter names are passed as given, prefix included.
/// </summary>
public class SqlServerConnectorHelper : IDataConnector
{
    /// <summary>
    /// ExecuteAsync(sql) reads this label to build its request.
    /// </summary>
    private readonly ConnectionLabel _databaseConnectionType;

    public SqlServerConnectorHelper(ConnectionLabel databaseConnectionType) => _databaseConnectionType = databaseConnectionType;

    public string SourceType => "SqlServer";

    /// <summary>
    /// Follows the same flow as the Postgres helper: a parameterless request built from the label,
    /// then flattened.
    /// </summary>
    public async Task<QueryResult> ExecuteAsync(string sql, CancellationToken ct = default) =>
        (await ExecuteAsync(QueryHelper.QueryRequest.From(_databaseConnectionType, SourceType, sql), ct)).ToQueryResult();

    public async Task<QueryHelper.QueryResult> ExecuteAsync(QueryHelper.QueryRequest request, CancellationToken ct = default)
    {
        try
        {
            // A new connection per call, disposed with the command and the reader when the method
            // exits.
            await using var conn = new SqlConnection(request.ConnectionString);
            await conn.OpenAsync(ct);

            await using var cmd = conn.CreateCommand();
            // The command text is sent as SQL, not resolved as a stored procedure name.
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = request.CommandText;
            cmd.CommandTimeout = request.TimeoutSeconds;

            // Unlike the Postgres path, keys go in unchanged, so "@id" binds as "@id". Null
            // becomes DBNull.
            foreach (var kv in request.Parameters)
                cmd.Parameters.AddWithValue(kv.Key, kv.Value ?? System.DBNull.Value);

            await using var reader = await cmd.ExecuteReaderAsync(ct);
            var rows = new List<Dictionary<string, object?>>();

            while (await reader.ReadAsync(ct))
            {
                // Uses the same row layout as the Postgres helper: case-insensitive keys, and the
                // last duplicate column wins.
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
            // Any exception, cancellation included, is returned as a failure carrying the alias.
            return QueryHelper.QueryResult.Fail(request.SourceName, ex.Message);
        }
    }
}
