/*
 * Reads the structure of a source database and writes it to a PostgreSQL store of workspace tables
 * and columns. GetProviderKind sorts a provider name into relational, document (MongoDB) or
 * key-value (Redis) handling. Relational sources go through CreateConnection, AddConnectionTimeout
 * and the catalog queries from GetTableQuery and GetColumnsQuery, which Dapper maps to TableInfo
 * and ColumnInfo. MongoDB collections and fields, and Redis key groups and fields, are read with
 * their own clients. AddTablesAndColumns then holds one open source connection per selected helper
 * while InsertTablesAndColumns saves each table and column row through the shared _connection.
 */
using DatabaseChat.DataContracts.Models;
using Dapper;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using MongoDB.Driver;
using MongoDB.Bson;
using MySql.Data.MySqlClient;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using StackExchange.Redis;
using System.Data.Common;
using IBM.Data.Db2;
using MySqlConnector;
using Snowflake.Data.Client;
using FirebirdSql.Data.FirebirdClient;

namespace DatabaseChat.Shared.Helpers;

public class TableAndColumnHelper
{    
    /// <summary>
    /// Target connection for the saved rows; SaveQueryTable and SaveQueryTableColumns build Npgsql
    /// parameters for it and open and close it around each insert.
    /// </summary>
    private readonly DbConnection _connection;
    /// <summary>
    /// Base for the table row Ids in InsertTablesAndColumns; the first saved table gets _rowCount +
    /// 1.
    /// </summary>
    private readonly int _rowCount;

    /// <summary>
    /// Use this constructor when saving rows, so that new table Ids continue after the rowCount
    /// already in the store.
    /// </summary>
    public TableAndColumnHelper(DbConnection connection, int rowCount)
    {
        _connection = connection;
        _rowCount = rowCount;
    }

    /// <summary>
    /// _rowCount keeps its default of 0 here, so saved table Ids start at 1.
    /// </summary>
    public TableAndColumnHelper(DbConnection connection)
    {
        _connection = connection;
    }

    // For schema reads only; saving tables and columns needs the DbConnection forms.
    public TableAndColumnHelper() { }

    /// <summary>
    /// Only exact lowercase names match, so "MySQL" or "postgres" throw NotSupportedException;
    /// callers use the result to choose between catalog SQL, the MongoDB client and the Redis
    /// client.
    /// </summary>
    public static DatabaseProviderKind GetProviderKind(string provider)
    {
        return provider switch
        {
            "mariadb" or "mysql" or "sqlserver" or "snowflake" or "sqlite" or "oracle" or "postgresql" or "db2" or "microsoftaccess" or "firebird"
                => DatabaseProviderKind.Relational,

            "mongodb"
                => DatabaseProviderKind.Document,

            "redis"
                => DatabaseProviderKind.KeyValue,

            _ => throw new NotSupportedException($"Unknown database provider '{provider}'.")
        };
    }

    /// <summary>
    /// Rejects a null, empty or whitespace-only connection string before the client is built.
    /// </summary>
    public static IMongoClient GetMongoClient(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("A MongoDB connection string is required.", nameof(connectionString));

        return new MongoClient(connectionString);
    }
    
    /// <summary>
    /// Returns up to 500 documents from the named collection, or null when the database has no
    /// collection with that name; collection names are listed and printed to the console first.
    /// </summary>
    public static async Task<List<BsonDocument>?> ReadMongoCollectionAsync(
    string connectionString,
    string collectionName,
    CancellationToken cancellationToken = default)
    {
        var url = MongoUrl.Create(connectionString);

        // The database comes only from the connection string's path, so a string without one fails
        // here instead of reading a default database.
        if (string.IsNullOrWhiteSpace(url.DatabaseName))
            throw new InvalidOperationException("The MongoDB connection string does not contain a database name.");

        var client = new MongoClient(url);
        var database = client.GetDatabase(url.DatabaseName);

        using var cursor = await database.ListCollectionNamesAsync(cancellationToken: cancellationToken);
        var collections = await cursor.ToListAsync(cancellationToken);

        Console.WriteLine($"Database: {url.DatabaseName}");
        Console.WriteLine($"Collections: {string.Join(", ", collections)}");

        // The match ignores case, and the name as stored in the database is used afterwards, so
        // asking for "orders" finds a collection called "Orders".
        var actualCollectionName = collections.FirstOrDefault(name =>
            string.Equals(name, collectionName, StringComparison.OrdinalIgnoreCase));

        // A missing collection gives null, not an empty list, so callers can tell "no such
        // collection" apart from "collection with no documents".
        if (actualCollectionName is null)
            return null;

      var  collection = database.GetCollection<BsonDocument>(actualCollectionName);

        // The full count is only written to the console; the returned list is still capped by the
        // Limit below.
        var count = await collection.CountDocumentsAsync(
            Builders<BsonDocument>.Filter.Empty,
            cancellationToken: cancellationToken);

        Console.WriteLine($"Collection '{actualCollectionName}' contains {count} documents.");

        // Filter.Empty matches every document, so Limit(500) alone bounds the result size.
        return await collection.Find(Builders<BsonDocument>.Filter.Empty)
            .Limit(500)
            .ToListAsync(cancellationToken);
    }

    /// <summary>
    /// Builds a selected mongodb helper whose tableInfo lists each collection except those whose
    /// name contains "system", with an empty schema name and the given connection string.
    /// </summary>
    public async Task<DbConnectionHelpers> GetMongoDbCollectionNames(DbConnectionHelpers helper, string tableName, string connectionString)
    {
        TableInfo table = new TableInfo();
        List<TableInfo> tables = new List<TableInfo>();

        var mongoClient = new MongoClient(connectionString);
        // tableName is passed in as the database name here; the database in the connection string
        // is not used.
        var mongoDatabase = mongoClient.GetDatabase(tableName);
        using var cursor = await mongoDatabase.ListCollectionNamesAsync();
        var collectionNames = await cursor.ToListAsync();

        for (int i = 0; i < collectionNames.Count; i++)
        {
            // The test is a case-insensitive substring match, so any collection whose name
            // contains "system" anywhere is left out.
            if (collectionNames[i].Contains("system", StringComparison.InvariantCultureIgnoreCase))
            { }//do nothing
            else
            {
                table = new TableInfo();
                table.ConnectionString = connectionString;
                table.TableName = collectionNames[i];
                table.SchemaName = string.Empty;
                tables.Add(table);
            }
            // Every name is printed, including the ones the check above skipped.
            Console.WriteLine(collectionNames[i]);
        }
        return new DbConnectionHelpers { ConnectionString = connectionString, IsSelected = true, ProviderName="mongodb", tableInfo = tables };
    }
    
    /// <summary>
    /// Derives columns for one collection from its first document only; fields that appear only in
    /// later documents are not listed.
    /// </summary>
    public async Task<List<ColumnInfo>> GetMongoDbFieldNames(DbConnectionHelpers helper, string tableName, string connectionString)
    {
        var documents = new List<BsonDocument>();
        var mongoUrl = new MongoUrl(connectionString);
        // The database comes from the connection string; tableName here names the collection, not
        // the database.
        var databaseName = mongoUrl.DatabaseName ?? string.Empty;

        var mongoClient = new MongoClient(connectionString);
        var mongoDatabase = mongoClient.GetDatabase(databaseName);
        var collection = mongoDatabase.GetCollection<BsonDocument>(tableName);

        // Build the field list from the first document in the collection.
        var document = await collection.Find(Builders<BsonDocument>.Filter.Empty).FirstOrDefaultAsync();
        // An empty collection gives an empty list instead of null.
        if (document is null)
            return new List<ColumnInfo>();
        var union = new Dictionary<string, ColumnInfo>();

        // Keying by element name keeps one column per field name; each DataType is the BSON type
        // name, such as "String" or "Int32".
        foreach (var e in document.Elements)
        {
            Console.WriteLine($"{e.Name} : {e.Value.BsonType}");
            union[e.Name] = new ColumnInfo
            {
                ColumnName = e.Name,
                DataType = e.Value.BsonType.ToString()
            };
        }

        // Columns are sorted by name, not by their order in the document.
        return union.Values.OrderBy(c => c.ColumnName).ToList();
    }

    /// <summary>
    /// Retrieves all key groups (e.g. user:123 -> user, order:456 -> order)
    /// </summary>
    public async Task<DbConnectionHelpers> GetRedisKeyGroups(DbConnectionHelpers helper, string connectionString)
    {
		// Each distinct key prefix becomes one TableInfo with an empty schema name.
		List<TableInfo> tables = new List<TableInfo>();

		// The set ignores case, so "User:1" and "user:2" fall into one group under the spelling
		// seen first.
		HashSet<string> keyGroups = new(StringComparer.OrdinalIgnoreCase);

        using var redis = await ConnectionMultiplexer.ConnectAsync(connectionString);

        var endpoints = redis.GetEndPoints();
        // Only the first endpoint is scanned, so keys held only on other servers are not grouped;
        // with no endpoints the result has no tables.
        if (endpoints.Length != 0)
        {
            var server = redis.GetServer(endpoints[0]);

            await foreach (var key in server.KeysAsync())
            {
                string keyText = key.ToString();
                // The group is the text before the first colon: "order:456:items" gives "order". A
                // key with no colon, or one that starts with a colon such as ":x", keeps its whole
                // text because separatorIndex is then -1 or 0.
                int separatorIndex = keyText.IndexOf(':');

                string group = separatorIndex > 0
                    ? keyText.Substring(0, separatorIndex)
                    : keyText;

                keyGroups.Add(group);
            }
        }
        // Groups are sorted case-insensitively so the table list comes out in a fixed order.
        foreach (var item in keyGroups.OrderBy(p=>p, StringComparer.OrdinalIgnoreCase))
        {
			tables.Add(new TableInfo { ConnectionString = connectionString, TableName = item, SchemaName = string.Empty });
		}
        return new DbConnectionHelpers { ConnectionString = connectionString, IsSelected = true, ProviderName="redis", tableInfo = tables };
    }

    /// <summary>
    /// Retrieves sample fields/columns for a selected key group.
    /// Works for string, hash, list, set, and sorted set keys.
    /// </summary>
    public async Task<List<ColumnInfo>> GetRedisKeyFields(DbConnectionHelpers helper, string tableName, string connectionString)
    {
        List<ColumnInfo>? columns = new List<ColumnInfo>();
        // Samples one key of the group and turns it into columns; the connection is disposed when
        // the method returns.
        using var redis = await ConnectionMultiplexer.ConnectAsync(connectionString);

        var endpoints = redis.GetEndPoints();
        if (endpoints.Length == 0)
            return columns;

        var server = redis.GetServer(endpoints[0]);
        var db = redis.GetDatabase();

        // Looks first for a key under the "group:" prefix, matching the way GetRedisKeyGroups
        // splits names.
        RedisKey sampleKey = server.Keys(
         pattern: tableName + ":*",
         pageSize: 1).FirstOrDefault();

        // A group made from a key without a colon is the whole key name, so the second search
        // looks for that exact key.
        if (string.IsNullOrEmpty(sampleKey))
        {
            sampleKey = server.Keys(
                pattern: tableName,
                pageSize: 1).FirstOrDefault();
        }


        // No sample key means no columns, and an empty list is returned.
        if (string.IsNullOrEmpty(sampleKey))
            return columns;

        // The column layout depends on the Redis type of the sampled key alone, so keys in the
        // same group with other types are not reflected.
        var type = await db.KeyTypeAsync(sampleKey);
        
        switch (type)
        {
            case RedisType.Hash:
                {
                    // A hash gives one column per field of the sampled key, each typed "string"
                    // whatever its content.
                    var values = db.HashGetAll(sampleKey);

                    foreach (var item in values)
                    {
                        columns.Add(new ColumnInfo
                        {
                            ColumnName = item.Name.ToString(),
                            DataType = "string",
                        });
                    }
                    break;
                }

            // Every non-hash type collapses into a single "Value" column whose DataType is the
            // RedisType name, such as "List" or "SortedSet".
            default:
                {
                    // string, list, set, zset
                    columns.Add(new ColumnInfo
                    {
                        ColumnName = "Value",
                        DataType = type.ToString()
                    });
                    break;
                }
        }


        return columns;
    }

    /// <summary>
    /// Returns the columns of one table as a list of lists. For relational sources there is one
    /// inner list per catalog entry whose name equals tableName, so the same name in two schemas
    /// gives two lists; MongoDB and Redis add one list read directly for tableName.
    /// </summary>
    public async Task<List<List<ColumnInfo>>> GetTableColumns(string tableName, string providerName, string connectionString)
    {
        List<List<ColumnInfo>> columnsList = new List<List<ColumnInfo>>();
        DbConnectionHelpers helper = new DbConnectionHelpers();
        helper.ProviderName = providerName;
        helper.ConnectionString = connectionString;

        try
        {
            // An unknown provider throws here, before any connection is made, and the finally
            // block has nothing to dispose.
            DatabaseProviderKind kind = GetProviderKind(providerName);
            switch (kind)
            {
                case DatabaseProviderKind.Relational:

                    // The relational connection stays open past this switch because the column
                    // queries in the loop below reuse it.
                    helper.DbConnection = await CreateConnection(providerName, AddConnectionTimeout(providerName, connectionString));
                    helper.DbConnection.Open();
                    helper.tableInfo = helper.DbConnection.Query<TableInfo>(GetTableQuery(providerName)).ToList();
                    break;
                case DatabaseProviderKind.Document:
                    // For MongoDB tableName is handed to GetMongoDbCollectionNames, which uses it
                    // as a database name, and then to GetMongoDbFieldNames, which uses it as a
                    // collection name.
                    var mongoResult = await GetMongoDbCollectionNames(helper, tableName, connectionString);
                    helper.tableInfo = mongoResult.tableInfo;
                    var mongoColumns = await GetMongoDbFieldNames(helper, tableName, connectionString);
                    mongoColumns.ForEach(c => c.SchemaName = String.Empty);
                    columnsList.Add(mongoColumns);
                    break;
                case DatabaseProviderKind.KeyValue:
                    // For Redis tableName names a key group; its sampled fields become the single
                    // column list.
                    var keyGroups = await GetRedisKeyGroups(helper, connectionString);
                    helper.tableInfo = keyGroups.tableInfo;
                    var keyGroupColumns = await GetRedisKeyFields(helper, tableName, connectionString);
                    keyGroupColumns.ForEach(c => c.SchemaName = String.Empty);
                    columnsList.Add(keyGroupColumns);
                    break;
            }

            // Every table entry is stamped with the provider name as TableType, which the loop
            // below passes to GetColumnsQuery as its provider.
            foreach (var add in helper.tableInfo ?? Enumerable.Empty<TableInfo>())
            {
                add.TableType = providerName;
                add.ConnectionString = connectionString;
                add.SchemaName = add.SchemaName;
            }

            foreach (var table in helper.tableInfo ?? Enumerable.Empty<TableInfo>())
            {
                // Only the stored name is trimmed before the exact, case-sensitive comparison, and
                // the provider check keeps the column query off MongoDB and Redis entries, which
                // have no DbConnection.
                if (tableName == table.TableName.Trim() && GetProviderKind(providerName) == DatabaseProviderKind.Relational)
                {
                    string query = GetColumnsQuery(table.TableType, table.SchemaName, table.TableName);
                    // Runs on the connection opened above; each column gets its table's schema
                    // name because the catalog queries do not all return one.
                    List<ColumnInfo> ColumnInfos = helper.DbConnection.Query<ColumnInfo>(query).ToList();
                    ColumnInfos.ForEach(c => c.SchemaName = table.SchemaName);
                    columnsList.Add(ColumnInfos);
                }
            }

            return columnsList;
        }
        finally
        {
            // Disposes the relational connection whether the reads succeed or throw; for MongoDB
            // and Redis it is null.
            helper.DbConnection?.Dispose();
        }
    }

    /// <summary>
    /// Returns the table list of one source with TableType and ConnectionString filled in; no
    /// columns are read here.
    /// </summary>
    public async Task<List<TableInfo>> GetTablesAndColumns(string providerName, string connectionString)
    {
        DbConnectionHelpers helper = new DbConnectionHelpers();
        helper.ProviderName = providerName;
        helper.ConnectionString = connectionString;
        try
        {
            DatabaseProviderKind kind = GetProviderKind(providerName);
            switch (kind)
            {
                case DatabaseProviderKind.Relational:

                    helper.DbConnection = await CreateConnection(providerName, AddConnectionTimeout(providerName, connectionString));
                    helper.DbConnection.Open();
                    helper.tableInfo = helper.DbConnection.Query<TableInfo>(GetTableQuery(providerName)).ToList();
                    break;
                case DatabaseProviderKind.Document:
                    // The database name comes from the connection string, or is empty when the
                    // string has none.
                    var mongoUrl = new MongoUrl(connectionString);
                    var databaseName = mongoUrl.DatabaseName ?? string.Empty;
                    var mongoResult = await GetMongoDbCollectionNames(helper, databaseName, connectionString);
                    helper.tableInfo = mongoResult.tableInfo;
                    break;
                case DatabaseProviderKind.KeyValue:
                    var keyGroups = await GetRedisKeyGroups(helper, connectionString);
                    helper.tableInfo = keyGroups.tableInfo;
                    break;

            }

            foreach (var id in helper.tableInfo ?? Enumerable.Empty<TableInfo>())
            {
                id.TableType = providerName;
                id.ConnectionString = connectionString;
            }
            // Callers get the same TableInfo objects the loop above changed.
            return helper.tableInfo;
        }
        finally
        {
            helper.DbConnection?.Dispose();
        }

    }

    /// <summary>
    /// Opens a source connection for each selected helper, loads its table list, then saves tables
    /// and columns through InsertTablesAndColumns. The helpers' connections stay open between the
    /// two phases and are disposed only at the end.
    /// </summary>
    public async Task AddTablesAndColumns(List<DbConnectionHelpers> dbConnectionHelpers)
    {
        if (dbConnectionHelpers == null)
        {
            throw new ArgumentNullException("Connection Helper cannot be empty.");
        }

        foreach (var helper in dbConnectionHelpers)
        {
            // Helpers that are not selected get no connection and are skipped by
            // InsertTablesAndColumns too.
            if (helper.IsSelected)
            {
                string providerName = helper.ProviderName ?? string.Empty;
                string connectionString = helper.ConnectionString ?? string.Empty;

                // Only relational providers work here, because non-relational aliases have no
                // DbProviderFactory and throw. The connection stays open for the column reads of
                // InsertTablesAndColumns and is disposed after them.
                helper.DbConnection = await CreateConnection(providerName, AddConnectionTimeout(providerName, connectionString));
                try
                {
                    helper.DbConnection.Open();
                    helper.tableInfo = helper.DbConnection.Query<TableInfo>(GetTableQuery(providerName)).ToList();

                    foreach (var add in helper.tableInfo ?? Enumerable.Empty<TableInfo>())
                    {
                        add.TableType = providerName;
                        add.ConnectionString = connectionString;
                    }
                }
                catch
                {
                    // When opening or reading the catalog fails, that helper's connection is
                    // disposed before the exception goes on to the caller.
                    helper.DbConnection.Dispose();
                    throw;
                }
            }
        }

        try
        {
            // Needs every selected helper to hold an open connection and a filled tableInfo from
            // the loop above.
            await InsertTablesAndColumns(dbConnectionHelpers);
        }
        finally
        {
            // Runs after success or failure, and skips helpers that never got a connection.
            dbConnectionHelpers.ForEach(h => h.DbConnection?.Dispose());
        }
    }


    /// <summary>
    /// Saves every table of every selected helper, then reads that table's columns from the
    /// helper's source connection and saves each one. Worked example: with _rowCount 40 and two
    /// selected helpers holding 2 and 3 tables, the table rows get Ids 41 to 45 in order, and each
    /// table's columns get Ids 1, 2, 3 and so on from the start.
    /// </summary>
    private async Task InsertTablesAndColumns(List<DbConnectionHelpers> dbConnectionHelpers)
    {
        int tableId = 0;
        int columnId = 0;

        // helpId carries on across helpers, so Ids do not restart for the second source.
        int helpId = _rowCount;

        foreach (var helpers in dbConnectionHelpers)
        {
            if (helpers.IsSelected)
            {
                foreach (var table in helpers.tableInfo ?? Enumerable.Empty<TableInfo>())
                {
                    tableId += 1;
                    helpId += 1;
                    // helpId becomes the row Id and helpers.Id the QueryWorkspaceId that the
                    // duplicate check keys on.
                    await SaveQueryTable(helpId, helpers.Id, table);
                    try
                    {
                        // Column Ids restart at 1 for each table.
                        columnId = 0;
                        // The catalog query is chosen by the helper's provider name; a helper
                        // without a connection gives an empty column list instead of throwing.
                        var columnsInfo = helpers.DbConnection?
                    .Query<ColumnInfo>(GetColumnsQuery(helpers.ProviderName, table.SchemaName, table.TableName))
                    .ToList() ?? new List<ColumnInfo>();

                        foreach (var column in columnsInfo)
                        {
                            columnId += 1;
                            await SaveQueryTableColumns(helpers.Id, tableId, table, columnId, column);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure while reading or saving one table's columns is only logged, so
                        // the remaining tables are still processed.
                        Console.WriteLine("Insert Table and column error " + ex.Message);
                    }
                    finally
                    {
                        // Closes the target connection even when SaveQueryTableColumns threw
                        // before its own try and left it open.
                        if (_connection.State == System.Data.ConnectionState.Open)
                        {
                            await _connection.CloseAsync();
                        }
                    }
                }

            }
        }
    }

    /// <summary>
    /// Inserts one table row into QueryWorkspaceTables unless the workspace already has a row with
    /// the same schema and table name; it opens the target connection when needed and closes it
    /// afterwards.
    /// </summary>
    private async Task SaveQueryTable(int helpersId, int workspaceId, TableInfo table)
    {
        // ensure connection is open (for each call in loop)
        if (_connection.State != System.Data.ConnectionState.Open)
            await _connection.OpenAsync();

        await using var command = _connection.CreateCommand();
        command.Parameters.Clear();

        // INSERT ... SELECT ... WHERE NOT EXISTS makes a repeated run for the same workspace add
        // no second row; the new row keeps the given Id even when it is skipped.
        command.CommandText = @"INSERT INTO public.""QueryWorkspaceTables""
(
    ""Id"",
    ""QueryWorkspaceId"",
    ""SchemaName"",
    ""TableName"",
    ""Active"",
    ""CreatedDate""
)
SELECT
    $1,
    $2,
    $3,
    $4,
    $5,
    $6
WHERE NOT EXISTS
(
    SELECT 1
    FROM public.""QueryWorkspaceTables""
    WHERE ""QueryWorkspaceId"" = $2
      AND ""SchemaName"" = $3
      AND ""TableName"" = $4
);";

        // Parameters are unnamed, so their order must match $1 to $6: row Id, workspace Id,
        // schema, table name, Active and the UTC creation time.
        command.Parameters.Add(new NpgsqlParameter { Value = helpersId });
        command.Parameters.Add(new NpgsqlParameter { Value = workspaceId });
        command.Parameters.Add(new NpgsqlParameter { Value = table.SchemaName });
        command.Parameters.Add(new NpgsqlParameter { Value = table.TableName });
        command.Parameters.Add(new NpgsqlParameter { Value = true });
        command.Parameters.Add(new NpgsqlParameter { Value = DateTime.UtcNow });
        try
        {
            // Errors are printed and swallowed, so a failed table insert does not stop
            // InsertTablesAndColumns from reading that table's columns.
            await command.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Save Query Table error " + ex.Message);
        }
        finally
        {
            if (_connection.State == System.Data.ConnectionState.Open)
            {
                await _connection.CloseAsync();
            }
        }
    }

    /// <summary>
    /// Inserts one column row for a workspace table; the row is skipped when the same workspace,
    /// schema, table, column name and data type already exist.
    /// </summary>
    public async Task SaveQueryTableColumns(int helpersId, int tableId, TableInfo table, int columnId, ColumnInfo column)
    {
        if (_connection.State != System.Data.ConnectionState.Open)
            await _connection.OpenAsync();

        await using var command = _connection.CreateCommand();
        command.Parameters.Clear();

        // The duplicate check includes DataType, so the same column saved again with another type
        // adds a second row.
        command.CommandText = @"INSERT INTO public.""QueryWorkspaceTableColumns""(
""Id"", ""QueryWorkspaceId"", ""SchemaName"", ""TableName"", ""ColumnName"", ""DataType"",""CharacterMaximumLength"", ""Active"", ""CreatedDate"")
SELECT
    $1,
    $2,
    $3,
    $4,
    $5,
    $6,
    $7,
    $8,
    $9
WHERE NOT EXISTS
(
    SELECT 1
    FROM public.""QueryWorkspaceTableColumns""
    WHERE ""QueryWorkspaceId"" = $2
      AND ""SchemaName"" = $3
      AND ""TableName"" = $4
      AND ""ColumnName"" = $5
      AND ""DataType"" = $6
);";
        // A null or empty length is stored as 0; SQLite columns always come this way because its
        // catalog query selects NULL for the length.
        var maxLengh = column.CharacterMaximumLength;
        if (maxLengh == null || string.IsNullOrEmpty(maxLengh))
            maxLengh = "0";
        command.Parameters.Add(new NpgsqlParameter { Value = columnId });
        command.Parameters.Add(new NpgsqlParameter { Value = helpersId });
        command.Parameters.Add(new NpgsqlParameter { Value = table.SchemaName });
        command.Parameters.Add(new NpgsqlParameter { Value = table.TableName });
        command.Parameters.Add(new NpgsqlParameter { Value = column.ColumnName });
        command.Parameters.Add(new NpgsqlParameter { Value = column.DataType });
        // Conversion happens before the try, so a non-numeric length throws here, leaves the
        // connection open and ends that table's column loop in InsertTablesAndColumns, whose
        // finally closes it.
        command.Parameters.Add(new NpgsqlParameter { Value = Convert.ToInt32(maxLengh) });
        command.Parameters.Add(new NpgsqlParameter { Value = true });
        command.Parameters.Add(new NpgsqlParameter { Value = DateTime.UtcNow });
        try
        {
            await command.ExecuteScalarAsync();
        }
        catch (Exception ex)
        {
            Console.WriteLine("Save Table and column error " + ex.Message);
        }
        finally
        {
            if (_connection.State == System.Data.ConnectionState.Open)
            {
                await _connection.CloseAsync();
            }
        }
    }
    /// <summary>
    /// Returns an unopened connection for a relational provider with its connection string set;
    /// callers open and dispose it.
    /// </summary>
    public async Task<DbConnection> CreateConnection(string providerName, string connectionString)
    {
        string factoryName = NormalizeProviderName(providerName);
        // Registers the driver factory under the normalized name on every call, replacing any
        // earlier registration for that name. GetFactory runs outside the try, so its
        // NotSupportedException reaches the caller unwrapped.
        DbProviderFactories.RegisterFactory(factoryName, GetFactory(providerName));
        try
        {
            var factory = DbProviderFactories.GetFactory(factoryName);
            var connection = factory.CreateConnection();

            // CreateConnection may return null, and that is turned into an exception instead of
            // returning null.
            if (connection == null)
            {
                Console.WriteLine("Unable to create connection for provider: " + factoryName);
                throw new Exception($"Unable to create connection for provider: " + factoryName);
            }
            connection.ConnectionString = connectionString;
            return connection;
        }
        catch(Exception ex)
        {
            Console.WriteLine("Error occurred while creating connection for provider error " + ex.Message);
            // Any failure inside the try is wrapped with the provider name, keeping the original
            // as the inner exception.
            throw new Exception("Error occurred while creating connection for provider: " + providerName, ex);
        }
    }

    /// <summary>
    /// Maps the exact lowercase provider keys that GetProviderKind also uses to each ADO.NET
    /// driver's singleton factory; any other name, including aliases NormalizeProviderName accepts,
    /// throws.
    /// </summary>
    static DbProviderFactory GetFactory(string provider)
    {
        return provider switch
        {
            "sqlserver" =>
                SqlClientFactory.Instance,

            "postgresql" =>
                NpgsqlFactory.Instance,

            "mysql" =>
                MySqlClientFactory.Instance,

            "mariadb" =>
                MySqlConnectorFactory.Instance,

            "oracle" =>
                OracleClientFactory.Instance,

            "db2" =>
                DB2Factory.Instance,

            "snowflake" =>
                SnowflakeDbFactory.Instance,

            "firebird" =>
                FirebirdClientFactory.Instance,

            "sqlite" =>
                SqliteFactory.Instance,

            _ => throw new NotSupportedException(
                $"Provider '{provider}' is not supported.")
        };
    }

    /// <summary>
    /// Normalizes common provider names.
    /// </summary>
    static string NormalizeProviderName(string providerName)
    {
        // Matching ignores case, so "PostgreSQL", "postgres" and "npgsql" all give "Npgsql";
        // GetTableQuery and GetColumnsQuery lower this result again to choose their SQL.
        return providerName.ToLower() switch
        {
            // SQL Server
            "sqlserver" or "sql server" or "mssql" or "microsoft.data.sqlclient"
                => "Microsoft.Data.SqlClient",

            // PostgreSQL
            "postgresql" or "postgres" or "npgsql"
                => "Npgsql",

            // Oracle
            "oracle" or "oracle.manageddataaccess.client"
                => "Oracle.ManagedDataAccess.Client",

            // MySQL
            "mysql" or "mysql.data.mysqlclient"
                => "MySql.Data.MySqlClient",

            "mariadb" or "mysqlconnector"
                => "MySqlConnector",

            // IBM DB2
            "db2"
                => "IBM.Data.Db2",

            // Snowflake
            "snowflake"
                => "Snowflake.Data",

            // SQLite
            "sqlite"
                => "Microsoft.Data.Sqlite",

            // Firebird
            "firebird"
                => "FirebirdSql.Data.FirebirdClient",

            _ => throw new NotSupportedException(
                $"Database provider '{providerName}' is not supported.")
        };
    }

    /// <summary>
    /// Appends connect and, for some providers, command timeouts of timeoutSeconds (10 unless
    /// given) when the string does not already set them; the checks run on a lowercased copy, so
    /// user settings in any case are kept.
    /// </summary>
    static string AddConnectionTimeout(
    string providerName,
    string connectionString,
    int timeoutSeconds = 10)
    {
        string lower = connectionString.ToLowerInvariant();

        switch (providerName.ToLowerInvariant())
        {
            // SQL Server
            case "sqlserver":
            case "sql server":
            case "mssql":
            case "microsoft.data.sqlclient":
                // Either spelling of the connect timeout counts as already set, so only strings
                // with neither get Connect Timeout appended.
                if (!lower.Contains("connect timeout=") &&
                    !lower.Contains("connection timeout="))
                {
                    connectionString += $";Connect Timeout={timeoutSeconds}";
                }
                break;

            // PostgreSQL
            case "postgresql":
            case "postgres":
            case "npgsql":
                // Both checks read the original lowercased text, so each adds its own setting
                // independently of the other.
                if (!lower.Contains("timeout="))
                {
                    connectionString += $";Timeout={timeoutSeconds}";
                }

                if (!lower.Contains("command timeout="))
                {
                    connectionString += $";Command Timeout={timeoutSeconds}";
                }
                break;

            // MySQL
            case "mysql":
            case "mysql.data.mysqlclient":
                // MySql.Data gets both a connection timeout and a default command timeout, each
                // added only when that exact key is absent.
                if (!lower.Contains("connection timeout="))
                {
                    connectionString += $";Connection Timeout={timeoutSeconds}";
                }

                if (!lower.Contains("default command timeout="))
                {
                    connectionString += $";Default Command Timeout={timeoutSeconds}";
                }
                break;

            // DB2
            case "db2":
            case "ibm.data.db2":
                if (!lower.Contains("connect timeout=") &&
                    !lower.Contains("connection timeout="))
                {
                    connectionString += $";Connect Timeout={timeoutSeconds}";
                }
                break;

            // MariaDB
            case "mariadb":
            case "mysqlconnector":
                // The MySqlConnector aliases get only a connection timeout.
                if (!lower.Contains("connection timeout="))
                {
                    connectionString += $";Connection Timeout={timeoutSeconds}";
                }
                break;

            // Snowflake
            case "snowflake":
            case "snowflake.data":
                // Snowflake uses an underscore key, so it is matched and written as
                // CONNECTION_TIMEOUT.
                if (!lower.Contains("connection_timeout="))
                {
                    connectionString += $";CONNECTION_TIMEOUT={timeoutSeconds}";
                }
                break;

            case "firebirdsql.data.firebirdclient":
            case "firebird":
                if (!lower.Contains("connection timeout="))
                {
                    connectionString += $";Connection Timeout={timeoutSeconds}";
                }
                break;

            // Nothing is added for this name; providers with no case here, such as oracle, are
            // also left alone apart from the separator cleanup below.
            case "microsoft.data.sqlite":
                break;
        }

        // Clean accidental duplicate separators
        connectionString = connectionString.Replace(";;", ";");

        // Ensure connection string ends correctly
        if (!connectionString.EndsWith(";"))
        {
            connectionString += ";";
        }

        // Worked example: "Server=x;" for sqlserver becomes "Server=x;;Connect Timeout=10", the
        // replace turns it into "Server=x;Connect Timeout=10", and the final step appends ";".
        return connectionString;
    }

    /// <summary>
    /// Returns SQL that lists user tables as SchemaName and TableName for Dapper. Each dialect
    /// leaves out system schemas or objects in its own way: Oracle lists only tables owned by the
    /// current user, SQLite reports every table under 'main', and Firebird has an empty schema and
    /// leaves out views and system relations.
    /// </summary>
    public static string GetTableQuery(string providerName)
    {
        // The switch runs on the normalized name, so callers may pass any alias
        // NormalizeProviderName accepts; an unknown name throws there first.
        return NormalizeProviderName(providerName).ToLower() switch
        {
            // SQL Server / Azure SQL
            "microsoft.data.sqlclient" => @"
                SELECT
                    TABLE_SCHEMA AS SchemaName,
                    TABLE_NAME AS TableName
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_SCHEMA, TABLE_NAME",

            // SQL Server / Azure SQL
            "sqlserver" => @"
                SELECT
                    TABLE_SCHEMA AS SchemaName,
                    TABLE_NAME AS TableName
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_SCHEMA, TABLE_NAME",

            // PostgreSQL
            "npgsql" => @"
                SELECT
                    table_schema AS SchemaName,
                    table_name AS TableName
                FROM information_schema.tables
                WHERE table_type = 'BASE TABLE'
                  AND table_schema NOT IN ('pg_catalog', 'information_schema')
                ORDER BY table_schema, table_name",
            // Oracle
            "oracle.manageddataaccess.client" =>@"
                SELECT
                    OWNER AS SchemaName,
                    TABLE_NAME AS TableName
                FROM ALL_TABLES
                WHERE OWNER = USER
                ORDER BY TABLE_NAME",
            // MySQL
            "mysql.data.mysqlclient" => @"
                SELECT
                    TABLE_SCHEMA AS SchemaName,
                    TABLE_NAME AS TableName
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_TYPE = 'BASE TABLE'
                  AND TABLE_SCHEMA NOT IN
                  (
                      'information_schema',
                      'mysql',
                      'performance_schema',
                      'sys'
                  )
                ORDER BY TABLE_SCHEMA, TABLE_NAME;",

            // MariaDB / MySQL
            "mysqlconnector" => @"
                SELECT
                    TABLE_SCHEMA AS SchemaName,
                    TABLE_NAME AS TableName
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_TYPE = 'BASE TABLE'
                  AND TABLE_SCHEMA NOT IN
                  (
                      'information_schema',
                      'mysql',
                      'performance_schema',
                      'sys'
                  )
                ORDER BY TABLE_SCHEMA, TABLE_NAME;",
            // IBM DB2
            "ibm.data.db2" => @"
                SELECT TABSCHEMA AS SchemaName,
                        TABNAME AS TableName
                FROM SYSCAT.TABLES
                WHERE TYPE = 'T'
                    AND TABSCHEMA NOT LIKE 'SYS%'
                ORDER BY TABSCHEMA, TABNAME;",

            // Snowflake
            "snowflake.data" => @"
                SELECT
                    TABLE_SCHEMA AS SchemaName,
                    TABLE_NAME AS TableName
                FROM INFORMATION_SCHEMA.TABLES
                WHERE TABLE_TYPE = 'BASE TABLE'
                ORDER BY TABLE_SCHEMA, TABLE_NAME;",

            // SQLite
            "microsoft.data.sqlite" => @"
                SELECT
                    'main' AS SchemaName,
                    name AS TableName
                FROM sqlite_master
                WHERE type = 'table'
                  AND name NOT LIKE 'sqlite_%'
                ORDER BY name;",

            // Firebird Data Provider
            "firebirdsql.data.firebirdclient" => @"
                SELECT
                    '' AS SchemaName,
                    RDB$RELATION_NAME AS TableName
                FROM RDB$RELATIONS
                WHERE RDB$SYSTEM_FLAG = 0
                  AND RDB$VIEW_BLR IS NULL
                ORDER BY RDB$RELATION_NAME;",

            _ => throw new NotSupportedException(
                $"Database provider '{providerName}' is not supported.")
        };
    }
    /// <summary>
    /// Builds the column query for one table, aliased to ColumnName, DataType and
    /// CharacterMaximumLength for Dapper. Oracle also returns RequiresQuotedIdentifier, which is 0
    /// when the name is all upper case, and DB2 also returns its schema and table. SQLite and
    /// Firebird filter by table name only, and Firebird's DataType is the catalog's field-type
    /// value, not a type name.
    /// </summary>
    public static string GetColumnsQuery(
        string providerName,
        string schemaName,
        string tableName)
    {
        // Names are escaped before they are placed in the SQL text, because they go into string
        // literals instead of parameters.
        schemaName = EscapeLiteral(schemaName, providerName);
        tableName = EscapeLiteral(tableName, providerName);

        // A null provider becomes an empty string, which NormalizeProviderName rejects with
        // NotSupportedException.
        return NormalizeProviderName(providerName ?? string.Empty)?.ToLower() switch
        {
            // SQL Server / Azure SQL
            "microsoft.data.sqlclient" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ORDINAL_POSITION",

            "sqlserver" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ORDINAL_POSITION",

            // PostgreSQL
            "npgsql" => $@"
                SELECT
                    column_name AS ColumnName, data_type AS DataType, character_maximum_length AS CharacterMaximumLength
                FROM information_schema.columns
                WHERE TABLE_SCHEMA = '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ordinal_position",

            // Oracle
            "oracle.manageddataaccess.client" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName,
                    DATA_TYPE AS DataType,
                    DATA_LENGTH AS CharacterMaximumLength,
                    CASE
                        WHEN COLUMN_NAME = UPPER(COLUMN_NAME)
                        THEN 0
                        ELSE 1
                    END AS RequiresQuotedIdentifier
                FROM ALL_TAB_COLUMNS
                WHERE OWNER =  '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY COLUMN_ID",

            // MySQL
            "mysql.data.mysqlclient" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA =  '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ORDINAL_POSITION",

            // MariaDB
            "mysqlconnector" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA =  '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ORDINAL_POSITION",

            // IBM DB2
            "ibm.data.db2" => $@"
                SELECT
                    tabschema AS SchemaName,
                    tabname AS TableName,
                    --colno + 1 AS column_id,
                    colname AS ColumnName,
                    typename AS DataType,
                    length AS CharacterMaximumLength --,
                    --scale,
                    --nulls AS is_nullable
                FROM syscat.columns
                WHERE tabschema NOT LIKE 'SYS%'
                  AND tabschema = '{schemaName}'
                  AND tabname = '{tableName}'
                ORDER BY tabschema, tabname, colno;",

            // Snowflake
            "snowflake.data" => $@"
                SELECT
                    COLUMN_NAME AS ColumnName, DATA_TYPE AS DataType, CHARACTER_MAXIMUM_LENGTH AS CharacterMaximumLength
                FROM INFORMATION_SCHEMA.COLUMNS
                WHERE TABLE_SCHEMA = '{schemaName}'
                  AND TABLE_NAME = '{tableName}'
                ORDER BY ORDINAL_POSITION",

            // SQLite
            "microsoft.data.sqlite" => @"
                SELECT
                    name AS ColumnName, type AS DataType, NULL AS CharacterMaximumLength
                FROM pragma_table_info('" + tableName + @"')
                ORDER BY cid",

            // Firebird Data Provider
            "firebirdsql.data.firebirdclient" => @"
                SELECT
                    TRIM(rf.RDB$FIELD_NAME) AS ColumnName,
                    TRIM(f.RDB$FIELD_TYPE) AS DataType,
                    f.RDB$CHARACTER_LENGTH AS CharacterMaximumLength
                FROM RDB$RELATION_FIELDS rf
                JOIN RDB$FIELDS f ON f.RDB$FIELD_NAME = rf.RDB$FIELD_SOURCE
                WHERE rf.RDB$RELATION_NAME = '" + tableName + @"'
                ORDER BY rf.RDB$FIELD_POSITION",

            _ => throw new NotSupportedException(
                $"Database provider '{providerName}' is not supported.")
        };
    }

    /// <summary>
    /// Escapes a value for use inside a single-quoted SQL literal; a null value comes back
    /// unchanged.
    /// </summary>
    static string EscapeLiteral(string value, string? providerName)
    {
        if (value is null)
            return value;

        // Doubling each quote keeps a name like O'Brien as one literal: O''Brien.
        string escaped = value.Replace("'", "''");
        string provider = providerName?.ToLowerInvariant() ?? string.Empty;
        // For the MySQL family, which treats a backslash as an escape character in string literals
        // by default, backslashes are doubled as well, so a\b becomes a\\b; both the short names
        // and the normalized driver names are recognized.
        if (provider is "mysql" or "mariadb" or "mysql.data.mysqlclient" or "mysqlconnector")
            escaped = escaped.Replace("\\", "\\\\");
        return escaped;
    }
}
