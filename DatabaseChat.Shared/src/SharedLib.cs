/*
 * Serves requests from a database chat client. Many public methods decrypt an envelope, split the
 * plain text on "||" and read JSON from its first part. They then run raw SQL against the
 * application's PostgreSQL store through the connection owned by the Entity Framework context, and
 * return a JSON result, usually encrypted again. Ask sends a user's message to the selected target
 * connections, either through ReadOnlyQueryService or the MongoDB helper. The other methods read
 * and write connection profiles, user records, question history, agent telemetry and workspace
 * table metadata; GetSynonyms fills _tableColumns, which GetTableSynonym reads right after.
 */
using System.Data;
using System.Data.Common;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using MongoDB.Bson;
using MongoDB.Driver;
using Dapper;
using DatabaseChat.Application.Services;
using DatabaseChat.Domain.DataContracts;
using DatabaseChat.Domain.UserAggregate;
using DatabaseChat.Security;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;
using DatabaseChat.DataContracts.Models.NaturalLanguage;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Infrastructure.Classes;
using DatabaseChat.Infrastructure.Data.Helpers;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using DatabaseChat.Infrastructure.Data.SqlValidation;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Results;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChat.Shared.Helpers;
using DatabaseChat.Shared.Helpers.BusinessConcepts;
using DatabaseChat.Shared.Helpers.NaturalLanguage;
using DatabaseChat.Shared.Model;
using DatabaseChat.Shared.OpenApiHelpers;


namespace DatabaseChat.Shared
{
    public class SharedLib
    {
        private readonly ChatOrchestrator _chat;
        private readonly DatabaseChatConfiguration _config;
        /// <summary>
        /// Encrypts and decrypts the envelopes that many public methods take and return;
        /// GetTableInfo and AddTableAndColumns also use it to unwrap envelopes produced by other
        /// methods of this class.
        /// </summary>
        private readonly IMessageEncryptionService _encryptionService;
        /// <summary>
        /// Source of the connection string and of the shared DbConnection used by the raw SQL
        /// below, and of the Users set that SaveUserData changes through change tracking.
        /// </summary>
        private readonly ApplicationDbContext _identityDbContext;
        /// <summary>
        /// Created once in the constructor; Ask passes it to StrictSqlSafetyValidator.Validate when
        /// Auto mode classifies the message as SQL.
        /// </summary>
        private SqlValidationPolicy _policy;
        /// <summary>
        /// Holds the columns loaded by the latest GetSynonyms call, which resets it first. It is
        /// instance state, so calls on the same SharedLib object share and overwrite it.
        /// </summary>
        private List<TableColumn> _tableColumns = [];
        /// <summary>
        /// Synonyms produced from _tableColumns by the latest GetTableSynonym call, de-duplicated
        /// before they are stored.
        /// </summary>
        private List<TableSynonym> _tableSynonym = [];

        /// <summary>
        /// Only stores the injected services, except the schema policy, which is built here so that
        /// each instance validates SQL against the policy created at construction.
        /// </summary>
        public SharedLib(ChatOrchestrator chat, DatabaseChatConfiguration config, IMessageEncryptionService encryptionService, ApplicationDbContext identityDbContext)
        {
            _chat = chat;
            _config = config;
            _encryptionService = encryptionService;
            _identityDbContext = identityDbContext;
            _policy = AllowedSchemaPolicyFactory.Create();
        }

        protected async Task<EncryptedMessageEnvelope> EncryptPlainText(string messageText) =>
            await _encryptionService.EncryptAsync(messageText);

        protected async Task<string> DecryptEnvelope(EncryptedMessageEnvelope envelope) =>
            await _encryptionService.DecryptAsync(envelope);
        /// <summary>
        /// Maps a missing or non-positive id to SQL NULL, so 0 or -1 are stored as NULL while 7
        /// stays 7; SaveUserHistory uses it for the profile id column.
        /// </summary>
        private object IdOrNull(int? Id) => Id == null || Id <= 0 ? DBNull.Value : Id.Value;

        /// <summary>
        /// Returns the user's question history as a JSON array string with one entry per distinct
        /// question. GetUserHistory and DeleteUserHistory both call it, and it closes the shared
        /// connection when done.
        /// </summary>
        protected async Task<string> GetHistory(string email)
        {
            // This is the connection the EF context owns rather than a new one, so opening and
            // closing it here changes its state for anything else using the same context.
            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();

            // Left joins keep history rows whose profile or master row is missing; those come back
            // with master id 0 and empty type and package. Rows are ordered newest first, which
            // the de-duplication below depends on.
            command.CommandText = @"SELECT DISTINCT
		h.""Id"",
        h.""Email"",
        h.""Question"",
        h.""AIResult"",
        h.""DatabaseConnectionProfileId"",
        h.""Mode"",
        h.""CreatedAt"",
		p.""DatabaseConnectionMasterId"",
        m.""DatabaseType"",
        m.""Alias"" as ""DatabasePackage"",
        h.""AgentRunId"",
        h.""PipelineMode"",
        h.""AgentQueryCount"",
        h.""PrimaryQueryId"",
        h.""AgentTerminationReason"",
        h.""AgentExecutedQueriesJson""
FROM public.""AspNetUserHistory"" h
	LEFT JOIN ""DatabaseConnectionProfile"" p on p.""Id"" = h.""DatabaseConnectionProfileId""
	LEFT JOIN ""DatabaseConnectionMaster"" m on m.""Id"" = p.""DatabaseConnectionMasterId""
WHERE UPPER(""Email"") = $1
ORDER BY ""CreatedAt"" DESC";

            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = email.Trim().ToUpper() });

            using var reader = await command.ExecuteReaderAsync();
            var items = new List<AspNetUserHistoryDto>();
            while (await reader.ReadAsync())
            {
                // Nullable columns fall back to defaults: empty text, 0 for ids, "Auto" for Mode
                // and DateTime.MinValue for CreatedAt, while the agent fields stay null. A NULL Id
                // would make GetGuid throw.
                items.Add(new AspNetUserHistoryDto
                {
                    Id = reader.GetGuid(0),
                    Email = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    Question = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                    AIResult = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                    DatabaseConnectionProfileId = reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                    Mode = reader.IsDBNull(5) ? "Auto" : reader.GetString(5),
                    CreatedAt = reader.IsDBNull(6) ? DateTime.MinValue : reader.GetDateTime(6),
                    DatabaseConnectionMasterId = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                    DatabaseType = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                    DatabasePackage = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                    AgentRunId = reader.IsDBNull(10) ? null : reader.GetGuid(10),
                    PipelineMode = reader.IsDBNull(11) ? null : reader.GetString(11),
                    AgentQueryCount = reader.IsDBNull(12) ? null : reader.GetInt32(12),
                    PrimaryQueryId = reader.IsDBNull(13) ? null : reader.GetGuid(13),
                    AgentTerminationReason = reader.IsDBNull(14) ? null : reader.GetString(14),
                    AgentExecutedQueriesJson = reader.IsDBNull(15) ? null : reader.GetString(15),
                });
            }
            // Groups by trimmed question ignoring case and keeps the first element of each group,
            // which is the newest because of the ORDER BY. For example "Top customers" at 10:00
            // and "top customers " at 9:00 collapse to the 10:00 row.
            var distinctItems = items
            .GroupBy(i => i.Question?.Trim(), StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            // An empty history serializes to "[]".
            return JsonSerializer.Serialize(distinctItems);
        }

        /// <summary>
        /// Loads every active row of QueryWorkspaceTableColumns. It returns the rows as detail
        /// models and also rebuilds _tableColumns from them, which is what GetTableSynonym actually
        /// reads.
        /// </summary>
        protected async Task<List<QueryWorkspaceTableColumnDetailModel>> GetSynonyms()
        {
            _tableColumns = new();
            var columns = new List<QueryWorkspaceTableColumnDetailModel>();

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();
            command.CommandText = @"select * from public.""QueryWorkspaceTableColumns"" where ""Active"" = true;";

            using var reader = await command.ExecuteReaderAsync();

            if (!reader.HasRows)
            {
                // With no active rows, this returns before the loop, leaving _tableColumns empty
                // from the reset above. GetTableSynonym treats that as "No table columns found."
                return new();
            }

            while (await reader.ReadAsync())
            {
                // Columns are located by name, so their order in the table does not matter. A NULL
                // in any of these columns makes GetString or GetInt32 throw.
                var item = new QueryWorkspaceTableColumnDetailModel
                {
                    Id = reader.GetInt32(reader.GetOrdinal("Id")),
                    QueryWorkspaceId = reader.GetInt32(reader.GetOrdinal("QueryWorkspaceId")),
                    SchemaName = reader.GetString(reader.GetOrdinal("SchemaName")),
                    TableName = reader.GetString(reader.GetOrdinal("TableName")),
                    ColumnName = reader.GetString(reader.GetOrdinal("ColumnName")),
                    DataType = reader.GetString(reader.GetOrdinal("DataType")),
                    CharacterMaximumLength = reader.GetInt32(reader.GetOrdinal("CharacterMaximumLength")),
                };
                // The TableColumn copy carries no maximum length; only the returned detail models
                // keep CharacterMaximumLength.
                _tableColumns.Add(new TableColumn(item.Id, item.QueryWorkspaceId, item.SchemaName, item.TableName, item.ColumnName, item.DataType));
                columns.Add(item);
            }


            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return columns;
        }

        /// <summary>
        /// Lists connection labels for one of two views, matched case-insensitively: "default"
        /// returns profiles joined to their master, and "master" returns active master rows. Any
        /// other value returns an empty list. Errors are logged and swallowed, so callers see
        /// whatever was read before the failure, often an empty list.
        /// </summary>
        protected async Task<List<ConnectionLabel>> ConnectionLabels(string type)
        {
            var ints = new List<int>();
            var aliasList = new List<ConnectionLabel>();

            try
            {
                var connectionString = _identityDbContext.Database.GetConnectionString();
                if (string.IsNullOrWhiteSpace(connectionString))
                {
                    throw new InvalidOperationException("The DatabaseChat connection string is not configured.");
                }

                // Opens a separate Npgsql connection from the context's connection string instead
                // of the shared one; await using disposes it when the method exits.
                await using var connection = new Npgsql.NpgsqlConnection(connectionString);
                await connection.OpenAsync();

                await using var command = connection.CreateCommand();

                if (string.Equals(type, "default", StringComparison.OrdinalIgnoreCase))
                {
                    // The inner join drops profiles whose master row is missing. The master's
                    // Alias is returned as DatabasePackage.
                    command.CommandText = @"SELECT
    p.""Id"",
    p.""ConnectionId"",
    p.""Alias"",
    p.""DisplayName"",
    p.""DatabaseType"",
    p.""ConnectionString"",
    p.""AllowedSchemas"",
    p.""MaxRows"",
    p.""CommandTimeoutSeconds"",
    p.""OpenAIContext"",
    p.""IsSelected"",
    p.""DatabaseConnectionMasterId"",
    m.""Alias"" AS ""DatabasePackage""
FROM public.""DatabaseConnectionProfile"" AS p
INNER JOIN public.""DatabaseConnectionMaster"" AS m
    ON m.""Id"" = p.""DatabaseConnectionMasterId""
ORDER BY p.""Id"", p.""DisplayName"";";

                    await using var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        // Ordinal reads follow the SELECT list. DatabaseConnectionProfileId
                        // repeats the profile Id from column 0, and PackageName takes the master
                        // alias from column 12.
                        aliasList.Add(new ConnectionLabel
                        {
                            Id = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            ConnectionId = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            Alias = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                            DisplayName = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                            DatabaseType = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                            ConnectionString = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                            AllowedSchemas = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                            MaxRows = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                            CommandTimeoutSeconds = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                            OpenAIContext = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                            IsSelected = !reader.IsDBNull(10) && reader.GetBoolean(10),
                            DatabaseConnectionProfileId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            PackageName = reader.IsDBNull(12) ? string.Empty : reader.GetString(12)
                        });
                    }
                }
                else if (string.Equals(type, "master", StringComparison.OrdinalIgnoreCase))
                {
                    // The first three columns are constants, so master labels come back with
                    // WorkspaceConnectionId 0, an empty Role and Priority 0. Only rows with Active
                    // = true are listed, ordered by ConnectionId.
                    command.CommandText = @"SELECT
    0 AS ""WorkspaceConnectionId"",
    NULL::text AS ""Role"",
    0 AS ""Priority"",
    m.""Id"",
    m.""ConnectionId"",
    m.""Alias"",
    m.""DisplayName"",
    m.""DatabaseType"",
    m.""ConnectionString"",
    m.""AllowedSchemas"",
    m.""MaxRows"",
    m.""CommandTimeoutSeconds"",
    m.""OpenAIContext"",
    m.""IsSelected"",
    m.""Id"" AS ""DatabaseConnectionMasterId""
FROM public.""DatabaseConnectionMaster"" AS m
WHERE m.""Active"" = true
ORDER BY m.""ConnectionId"";";

                    await using var reader = await command.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        int id = reader.IsDBNull(3) ? 0 : reader.GetInt32(3);
                        ints.Add(id);
                        // The master Id from column 14 lands in DatabaseConnectionProfileId, and
                        // PackageName reuses the master Alias from column 5.
                        aliasList.Add(new ConnectionLabel
                        {
                            WorkspaceConnectionId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                            Role = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                            Priority = reader.IsDBNull(2) ? 0 : reader.GetInt32(2),
                            Id = id,
                            ConnectionId = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                            Alias = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                            DisplayName = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                            DatabaseType = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                            ConnectionString = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                            AllowedSchemas = reader.IsDBNull(9) ? string.Empty : reader.GetString(9),
                            MaxRows = reader.IsDBNull(10) ? 0 : reader.GetInt32(10),
                            CommandTimeoutSeconds = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                            OpenAIContext = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
                            IsSelected = !reader.IsDBNull(13) && reader.GetBoolean(13),
                            DatabaseConnectionProfileId = reader.IsDBNull(14) ? 0 : reader.GetInt32(14),
                            PackageName = reader.IsDBNull(5) ? string.Empty : reader.GetString(5)
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception, including the stack trace, goes to the console. The list
                // collected so far is still returned, so a failure partway through yields a
                // partial list.
                Console.WriteLine($"ConnectionLabels error: {ex}");
            }

            return aliasList;
        }
        /// <summary>
        /// Collects table and column metadata for each selected database. It fetches the default
        /// connection labels as an encrypted envelope and decrypts them back, merges them into grid
        /// rows, and queries each selected row through TableAndColumnHelper. It returns one inner
        /// list per database that answered, and an empty list when no labels exist.
        /// </summary>
        protected async Task<List<List<TableInfo>>> GetTableInfo(DbConnection connection)
        {
            List<ConnectionLabel> aliasList = [];

            var connectionLabelResult = await GetConnectionLabel();

            if (!connectionLabelResult.Success || connectionLabelResult.Data == null)
            {
                return [];
            }

            // GetConnectionLabel returns only an encrypted envelope, so the labels are decrypted
            // and deserialized again here before merging.
            var jsonString = await _encryptionService.DecryptAsync(connectionLabelResult.Data!);
            aliasList = JsonSerializer.Deserialize<List<ConnectionLabel>>(jsonString)!;

            var destGridData = RollupMerged.Merge(aliasList);

            List<DbConnectionHelpers> profiles = [];
            List<List<TableInfo>> tablesInfo = [];

            // The helper is built over the connection the caller passed in; both callers pass the
            // shared context connection.
            TableAndColumnHelper _tableAndColumnHelper = new(connection);
            string name = string.Empty;

            List<TableInfo> tables = [];
            foreach (var row in destGridData)
            {
                name = row.AliasName ?? string.Empty;
                // Rows that are not flagged IsSelected are skipped without any query.
                if (row.IsSelected)
                {
                    try
                    {
                        tables = await _tableAndColumnHelper.GetTablesAndColumns(row.DatabaseType ?? string.Empty, row.ConnectionString) ?? [];

                        var matchingAlias = aliasList?.FirstOrDefault(f => f.Alias == row.AliasName);
                        // Each table gets the PackageName of the label whose Alias exactly matches
                        // the merged row's AliasName, or an empty string when none matches.
                        tables.ForEach(p => p.PackageName = matchingAlias?.PackageName ?? string.Empty);

                    }
                    catch (SqlException e)
                    {
                        // A failing database is logged and skipped with continue, so its tables
                        // are not added, and the remaining databases are still queried.
                        Console.WriteLine("Database SqlException with: " + name + ", continuing to search!, error: " + e.Message);
                        continue;
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("Database Exception with: " + name + ", continuing to search!, error: " + e.Message);
                        continue;
                    }
                    // Reached only when loading succeeded, so each entry is the list for one
                    // selected database, in merged-row order.
                    tablesInfo.Add(tables);
                }
            }


            return tablesInfo;
        }

        /// <summary>
        /// Runs a decrypted request against the selected connection profiles and returns the
        /// serialized result, encrypted. The payload is "message||originalQuestion||target||mode".
        /// Auto and NaturalLanguage modes stop after the first selected connection. Other modes
        /// answer from each selected connection and combine several answers into one array.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> Ask(EncryptedMessageEnvelope envelope)
        {
            string responseMessage = string.Empty;
            var responseMessages = new List<string>();

            // Decrypt request payload
            string decryptedPayload = await DecryptEnvelope(envelope);

            // Splitting into at most four parts keeps any later "||" inside the mode.
            // "a||b||c||Auto||x" gives mode "Auto||x". At least two parts are needed for split[1],
            // and split[2] is read inside the loop.
            string[] split = decryptedPayload
                .Split("||", 4, StringSplitOptions.None);

            string msg = split[0];
            string originalQuestion = split[1] ?? string.Empty;
            // The mode defaults to "Auto" only when there are fewer than four parts. An empty or
            // blank fourth part returns "Invalid request".
            string mode = split.Length > 3 ? split[3] : "Auto";

            if (string.IsNullOrWhiteSpace(mode))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Invalid request"
                };
            }

            var connections = await ConnectionLabels("default");
            // Only profiles flagged IsSelected take part, in the order ConnectionLabels returned
            // them, which is by profile Id.
            connections = connections.Where(i => i.IsSelected).ToList();       

            // In Auto mode with no selected profiles, the loop never runs, and an empty response
            // string is encrypted and returned as success.
            if (!connections.Any() && mode != "Auto")
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "No selected connections available."
                };
            }

            var tableName = string.Empty;
            // Mode comparisons are ordinal and case-sensitive, so "naturallanguage" or "auto" fall
            // into the multi-connection path. The extracted name is used only as the MongoDB
            // collection, and it stays empty in other modes.
            if (mode == "NaturalLanguage")
            {
                if (string.IsNullOrEmpty(originalQuestion))
                {
                    tableName = StrictSqlSafetyValidator.ExtractTableName(msg);
                }
                else
                {
                    tableName = StrictSqlSafetyValidator.ExtractTableName(originalQuestion);
                }
            }

            foreach (var connection in connections)
            {
                var connectionString = connection.ConnectionString ?? string.Empty;

                // Validate connection string
                if (!(connectionString.Contains("Data Source", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("User", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("mongodb", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("User", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("Database", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("db", StringComparison.OrdinalIgnoreCase)
                    || connectionString.Contains("Server", StringComparison.OrdinalIgnoreCase)))
                {
                    // Reached when the string contains none of the listed substrings, ignoring
                    // case. This ends the whole request, even if earlier connections already ran.
                    return new ServiceResult<EncryptedMessageEnvelope>
                    {
                        Success = false,
                        ErrorMessage = "Invalid connection string."
                    };
                }

                // Ensure trailing semicolon
                connectionString = connectionString.Trim();
                if (!connectionString.EndsWith(";", StringComparison.Ordinal))
                {
                    connectionString += ";";
                }

                // The normalized string is written only to the in-memory label, not back to the
                // database. For example "Host=h;Database=d" becomes "Host=h;Database=d;".
                connection.ConnectionString = connectionString;

                if (mode == "Auto")
                {
                    // Only input classified as SQL is checked against _policy. Input classified
                    // otherwise continues to execution as it is.
                    var inputMode = QueryInputClassifier.Classify(msg);

                    if (inputMode == QueryInputMode.Sql &&
                        !StrictSqlSafetyValidator.Validate(msg, _policy).IsValid)
                    {
                        return new ServiceResult<EncryptedMessageEnvelope>
                        {
                            Success = false,
                            ErrorMessage = "The input appears to be SQL but failed safety validation. Please revise your query."
                        };
                    }
                }
                else if (mode == "NaturalLanguage")
                {
                    // Only a zero-length message is rejected; a message of spaces passes this
                    // check.
                    if (msg.Length <= 0)
                    {
                        return new ServiceResult<EncryptedMessageEnvelope>
                        {
                            Success = false,
                            ErrorMessage = "Your question is empty."
                        };
                    }
                }                

                // The MongoDB path is chosen by the third payload part containing "mongodb", which
                // is case-sensitive, not by the profile's own database type.
                if (split[2].Contains("mongodb"))
                {
                    // Removes the semicolon appended above, so that MongoUrl parses the URI form.
                    var uri = connection.ConnectionString.TrimEnd(';');
                    var url = new MongoUrl(uri);
                    var dbName = url.DatabaseName;
                    if (string.IsNullOrWhiteSpace(dbName))
                    {
                        // This exception is not caught here and propagates to the caller of Ask.
                        throw new InvalidOperationException("The MongoDB connection string does not specify a database name.");
                    }

                    // The message text is passed as the MongoDB operation, and the collection is
                    // the table name extracted in NaturalLanguage mode, otherwise an empty string.
                    var request = new MongoQuery
                    {
                        Operation = msg,
                        Collection = tableName ?? string.Empty
                    };
                    var mongoHelper = new MongoQueryHelper(split[2], uri, dbName);

                    var documents = await mongoHelper.ExecuteAsync(request);
                    var result = mongoHelper.ToQueryResult(documents);
                    responseMessage = JsonSerializer.Serialize(result);
                }
                else
                {
                    // Execute SQL generically (Npgsql, SqlServer, Oracle, etc.)
                    var sqlService = new ReadOnlyQueryService(connection);

                    // Every non-MongoDB profile goes through ReadOnlyQueryService with the raw
                    // message, whatever its DatabaseType.
                    var result = await sqlService.ExecuteSelectAsync(msg);

                    // Serialize result back to JSON for AI / client
                    responseMessage = JsonSerializer.Serialize(result);   
                }

                // Stop after first successful execution
                if (mode == "Auto" || mode == "NaturalLanguage")
                {
                    // In these two modes responseMessages stays empty, so the reply is just the
                    // single result held in responseMessage.
                    break;
                }
                responseMessages.Add(responseMessage);
            }

            // In the other modes every selected connection answers, and several results go back
            // together as one JSON array.
            if (responseMessages.Count > 1)
            {
                // Exactly one collected result is not wrapped, because responseMessage already
                // holds it. Two results r1 and r2 become "[r1,r2]".
                responseMessage = "[" + string.Join(",", responseMessages) + "]";
            }


            EncryptedMessageEnvelope encryptedMessageEnvelope = await EncryptPlainText(responseMessage);

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encryptedMessageEnvelope
            };
        }
        /// <summary>
        /// Looks up the master and profile ids of a profile by its trimmed alias, using an exact,
        /// case-sensitive match. NULL ids come back as 0. An unknown alias returns "Alias not
        /// found." without data.
        /// </summary>
        public async Task<ServiceResult<WizardMasterAndProfileId>> GetWizardIds(string aliasName)
        {
            if (string.IsNullOrWhiteSpace(aliasName))
            {
                return new ServiceResult<WizardMasterAndProfileId>
                {
                    Success = false,
                    ErrorMessage = "Alias name is required."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            // LIMIT 1 without ORDER BY means that when several profiles share an alias, which row
            // is returned is not fixed.
            string sql = @"select ""DatabaseConnectionMasterId"",""Id"" from public.""DatabaseConnectionProfile"" 
where ""Alias"" = $1	
LIMIT 1;";

            using var command = sameConnection.CreateCommand();

            command.CommandText = sql;            

            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = aliasName.Trim() });

            using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
            {
                return new ServiceResult<WizardMasterAndProfileId>
                {
                    Success = false,
                    ErrorMessage = "Alias not found."
                };
            }

            var dto = new WizardMasterAndProfileId
            {
                DatabaseConnectionMasterId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                DatabaseConnectionProfileId = reader.IsDBNull(1) ? 0 : reader.GetInt32(1)
            };

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<WizardMasterAndProfileId>
            {
                Success = true,
                Data = dto
            };
        }
        /// <summary>
        /// Creates or updates an ASP.NET Identity user from a decrypted Settings JSON payload. The
        /// user is found by upper-cased email against NormalizedEmail, and the change is saved
        /// through EF change tracking. Both an empty payload and a missing email return "Email is
        /// required."
        /// </summary>
        public async Task<ServiceResult<string>> SaveUserData(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (decryptedPayload is null || string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Email is required."
                };
            }

            var model = JsonSerializer.Deserialize<Settings>(decryptedPayload);

            if (model is null || string.IsNullOrWhiteSpace(model.Email))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Email is required."
                };
            }

            var user = await _identityDbContext.Users
                .FirstOrDefaultAsync(u => u.NormalizedEmail == model.Email.ToUpperInvariant());

            // A profile id of 0 or less is replaced with 1 before it is stored on either a new or
            // an existing user.
            if (model.DatabaseConnectionProfileId <= 0) model.DatabaseConnectionProfileId = 1;
            if (user is null)
            {
                // New users get fresh GUIDs for Id and both stamps, unconfirmed email and phone,
                // lockout enabled and zero failed attempts. The user name comes from FirstName,
                // and the normalized user name from the email.
                user = new User
                {
                    Id = Guid.NewGuid(),
                    UserName = model.FirstName?.Trim(),
                    NormalizedUserName = model.Email.Trim().ToUpperInvariant(),
                    Email = model.Email.Trim(),
                    NormalizedEmail = model.Email.Trim().ToUpperInvariant(),
                    EmailConfirmed = false,
                    SecurityStamp = Guid.NewGuid().ToString("N"),
                    ConcurrencyStamp = Guid.NewGuid().ToString("N"),
                    PhoneNumber = model.PhoneNumber,
                    PhoneNumberConfirmed = false,
                    TwoFactorEnabled = false,
                    LockoutEnabled = true,
                    AccessFailedCount = 0,
                    DatabaseConnectionProfileId = model.DatabaseConnectionProfileId,
                    KeyValues = model.KeyValues,
                    ConnectionString = model.ConnectionString,
                };

                _identityDbContext.Users.Add(user);
            }
            else
            {
                // Updates overwrite the name, email, phone, profile id, connection string and key
                // values. Stamps and confirmation flags are left as they are.
                user.UserName = model.FirstName;
                user.NormalizedUserName = model.Email.ToUpperInvariant();
                user.Email = model.Email.Trim();
                user.NormalizedEmail = model.Email.ToUpperInvariant();
                user.PhoneNumber = model.PhoneNumber;
                user.DatabaseConnectionProfileId = model.DatabaseConnectionProfileId;
                user.ConnectionString = model.ConnectionString;
                user.KeyValues = model.KeyValues;
            }

            await _identityDbContext.SaveChangesAsync();
            return new ServiceResult<string>
            {
                Success = true,
                Data = "User data saved successfully."
            };
        }

        /// <summary>
        /// Updates one profile's connection string and IsSelected flag from a decrypted
        /// ConnectionGridRow JSON. Failures are logged and returned with the message in Data rather
        /// than ErrorMessage. The finally block closes the shared connection on both paths.
        /// </summary>
        public async Task<ServiceResult<string>> SaveConnectionString(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (decryptedPayload is null || string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Connection string is required."
                };
            }
            var connString = decryptedPayload.Split("||", StringSplitOptions.None)[0];

            // Unreadable JSON that deserializes to null falls back to a default row rather than
            // failing.
            var model = JsonSerializer.Deserialize<ConnectionGridRow>(connString) ?? new ConnectionGridRow();

            // IsEdit is set only on the in-memory model and is not written by the update below.
            model.IsEdit = model.IsSelected;

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var cmd = sameConnection.CreateCommand();
            using var command = sameConnection.CreateCommand();

            string sql = string.Empty;
            // Only ConnectionString and IsSelected change. The connection string is trimmed, and
            // the row is matched by Id.
            sql = @"update public.""DatabaseConnectionProfile"" set ""ConnectionString"" = $1
, ""IsSelected"" = $2
WHERE ""Id"" = $3";

            command.CommandText = sql;
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.ConnectionString?.Trim() });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.IsSelected });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Id });
            try
            {
                await command.ExecuteNonQueryAsync();
                // The affected row count is ignored, so an Id that matches no profile still
                // reports success.
                return new ServiceResult<string> { Success = true, Data = "Connection string has been successfully saved." };
            }
            catch (Exception ex)
            {
                Console.Write("Saving connection string error: " + ex.Message);

                return new ServiceResult<string> { Success = false, Data = "Saving connection string error: " + ex.Message };
            }
            finally
            {
                if (sameConnection.State == ConnectionState.Open)
                {
                    await sameConnection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Deletes one connection profile by an id given as text. Both the number check and a
        /// zero-row delete report failure; database errors are logged and returned in Data.
        /// </summary>
        public async Task<ServiceResult<string>> DeleteConnectionString(string id)
        {
            if (id == null || string.IsNullOrEmpty(id))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Id is required."
                };
            }

            // int.TryParse accepts surrounding spaces and a sign, so " 12 " deletes profile 12,
            // while "abc" or "1.5" are rejected here.
            if (!int.TryParse(id, out var profileId))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Id must be a valid number."
                };
            }

            try
            {
                // EF turns the interpolated profileId into a command parameter rather than pasting
                // it into the SQL text.
                var rows = await _identityDbContext.Database.ExecuteSqlInterpolatedAsync(
                    $@"DELETE FROM public.""DatabaseConnectionProfile"" WHERE ""Id"" = {profileId}");

                // A row count of zero means no profile had that Id; this is reported with Success
                // false and the text in Data.
                if (rows == 0)
                {
                    return new ServiceResult<string>
                    {
                        Success = false,
                        Data = "No matching connection was found to delete."
                    };
                }

                return new ServiceResult<string>
                {
                    Success = true,
                    Data = "Connection string has been successfully deleted."
                };
            }
            catch (Exception ex)
            {
                Console.WriteLine("Deleting connection string error: " + ex.Message);
                return new ServiceResult<string>
                {
                    Success = false,
                    Data = "Deleting connection string error: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Returns a profile's IsSelected value as text. true gives "True", and a missing row or
        /// NULL value gives an empty string with Success true. Only failures inside the read are
        /// caught and reported.
        /// </summary>
        public async Task<ServiceResult<string>> GetIsSelected(int Id)
        {
            string isSelected = string.Empty;

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            string sql = @"select ""IsSelected"" from public.""DatabaseConnectionProfile"" where ""Id"" = $1;";

            using var command = sameConnection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Id });

            using var reader = await command.ExecuteReaderAsync();
            try
            {
                // Convert.ToString of DBNull.Value returns an empty string, so a NULL column and a
                // missing row look the same to the caller.
                isSelected = await reader.ReadAsync() ? Convert.ToString(reader.GetValue(0)) ?? string.Empty : string.Empty;
                return new ServiceResult<string> { Success = true, Data = isSelected };
            }
            catch (Exception ex)
            {
                Console.Write("Get IsSelected error: " + ex.Message);

                return new ServiceResult<string> { Success = false, Data = "Get IsSelected error: " + ex.Message };
            }
            finally
            {
                if (sameConnection.State == ConnectionState.Open)
                {
                    await sameConnection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Sets IsSelected on one profile by Id. As in SaveConnectionString, success is reported
        /// whether or not a row matched, and errors go into Data.
        /// </summary>
        public async Task<ServiceResult<string>> SetIsSelected(int Id, bool isSelected)
        {

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            string sql = @"update public.""DatabaseConnectionProfile"" set ""IsSelected"" = $1 where ""Id"" = $2;";

            using var command = sameConnection.CreateCommand();
            command.CommandText = sql;
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = isSelected });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = Id });

            try
            {
                await command.ExecuteNonQueryAsync();
                return new ServiceResult<string> { Success = true, Data = "Set IsSelected successfully updated." };
            }
            catch (Exception ex)
            {
                Console.Write("Set IsSelected error: " + ex.Message);

                return new ServiceResult<string> { Success = false, Data = "Set IsSelected error: " + ex.Message };
            }
            finally
            {
                if (sameConnection.State == ConnectionState.Open)
                {
                    await sameConnection.CloseAsync();
                }
            }
        }

        /// <summary>
        /// Reads the PostgreSQL server version of the application store, not of any target
        /// database. When no row comes back, the result is a failure with "Unknown version."
        /// </summary>
        public async Task<ServiceResult<string>> GetDatabaseVersion()
        {
            string results = string.Empty;

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            string sql = @"SELECT current_setting('server_version');";

            using var command = sameConnection.CreateCommand();
            command.CommandText = sql;            

            using var reader = await command.ExecuteReaderAsync();            

            if (await reader.ReadAsync())
            {
                return new ServiceResult<string> { Success = true, ErrorMessage = string.Empty, Data = reader.IsDBNull(0) ? "Unknown version" : reader.GetString(0) };
            }
            else
            {
                return new ServiceResult<string> { Success = false, ErrorMessage = "Unknown version." };

            }
        }        

        /// <summary>
        /// Returns one user's profile data as encrypted JSON. The email match is exact and
        /// case-sensitive after trimming. A missing or literal "null" email selects the first user
        /// row with no filter, and a user without a profile is reported with profile 1 and alias
        /// "sqlserver".
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetUserData(string email)
        {   
            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }
            string sql = string.Empty;

            if (string.IsNullOrEmpty(email) || email == "null")
            {
                // This variant has no WHERE clause and no ORDER BY, so LIMIT 1 returns an
                // arbitrary user row.
                sql = @"SELECT A.""Id""
       ,A.""UserName""
       ,A.""PhoneNumber""
       ,A.""DatabaseConnectionProfileId""
       ,A.""KeyValues""
       ,A.""ConnectionString""
       ,A.""Email""
       ,A.""RegistrationNotificationSent""
       ,A.""RegistrationNotificationSentUtc""
       --,P.""Alias"",
       --,P.""IsSelected""
FROM public.""AspNetUsers"" A
--JOIN public.""DatabaseConnectionProfile"" P
--    ON P.""Id"" = A.""DatabaseConnectionProfileId""
--WHERE A.""Email"" = $1 --AND A.""Active"" = true
LIMIT 1;";
            }
            else
            {
                sql = @"SELECT A.""Id""
       ,A.""UserName""
       ,A.""PhoneNumber""
       ,A.""DatabaseConnectionProfileId""
       ,A.""KeyValues""
       ,A.""ConnectionString""
       ,A.""Email""
       ,A.""RegistrationNotificationSent""
       ,A.""RegistrationNotificationSentUtc""
       --,P.""Alias"",
       --,P.""IsSelected""
FROM public.""AspNetUsers"" A
--JOIN public.""DatabaseConnectionProfile"" P
--    ON P.""Id"" = A.""DatabaseConnectionProfileId""
WHERE A.""Email"" = $1 --AND A.""Active"" = true
LIMIT 1;";
            }

            using var command = sameConnection.CreateCommand();
            command.CommandText = sql;
            // The parameter is added only for the filtered query, so the parameter count matches
            // whether $1 appears in the SQL or not.
            if (!string.IsNullOrEmpty(email) && email != "null")
            {
                command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = email.Trim() });
            }

            using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "User not found."
                };
            }

            // Id must be non-null for GetGuid; other NULL columns fall back to empty text, 0,
            // false or null.
            var dto = new AspNetUserLookupDto
            {
                Id = reader.GetGuid(0),
                UserName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                PhoneNumber = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                DatabaseConnectionProfileId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                KeyValues = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                ConnectionString = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                Email = reader.IsDBNull(6) ? string.Empty : reader.GetString(6),
                RegistrationNotificationSent = !reader.IsDBNull(7) && reader.GetBoolean(7),
                RegistrationNotificationSentUtc = reader.IsDBNull(8) ? null : reader.GetDateTime(8)
            };

            // A missing profile id is reported as profile 1 with alias "sqlserver"; only the
            // returned DTO changes, not the stored user.
            if (dto.DatabaseConnectionProfileId == 0)
            {
                dto.DatabaseConnectionProfileId = 1;
                dto.Alias = "sqlserver";
            }

            // Closing and reopening, followed by the close below, leaves the shared connection
            // closed before the reply is encrypted.
            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
                await sameConnection.OpenAsync();
            }

            string llmResponse = JsonSerializer.Serialize(dto);
            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            var encrypted = await EncryptPlainText(llmResponse);

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }
        /// <summary>
        /// Wraps GetHistory, encrypting its JSON array; a blank email is rejected before any query.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetUserHistory(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Email is required."
                };
            }

            string jsonString = await GetHistory(email);
            EncryptedMessageEnvelope encryptedMessageEnvelope = await EncryptPlainText(jsonString);
            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encryptedMessageEnvelope
            };
        }

        /// <summary>
        /// Deletes either all of a user's history or the rows for one question, then returns the
        /// refreshed history, encrypted. The email must match the stored value exactly after
        /// trimming. The literal "all", ignoring case and surrounding spaces, deletes every row for
        /// that email.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> DeleteUserHistory(string email, string question)
        {
            if (string.IsNullOrWhiteSpace(email))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Email is required."
                };
            }

            if (string.IsNullOrWhiteSpace(question))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Question is required."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var cmd = sameConnection.CreateCommand();
            using var command = sameConnection.CreateCommand();

            string sql = string.Empty;
            if (question.ToLower().Trim() != "all")
            {
                // Spaces are removed from both sides and both are lower-cased. A request for "Top
                // Customers" becomes "topcustomers" and removes a stored "top customers"; tabs and
                // other whitespace are not removed.
                sql = @"DELETE FROM public.""AspNetUserHistory""
WHERE ""Email"" = $1
  AND LOWER(REPLACE(""Question"", ' ', '')) = $2;";
            }
            else
            {
                sql = @"DELETE FROM public.""AspNetUserHistory""
WHERE ""Email"" = $1";
            }

            command.CommandText = sql;
            if (question.ToLower().Trim() == "all")
            {
                command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = email.Trim() });
            }
            else
            {
                command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = email.Trim() });
                command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = question.Replace(" ", string.Empty).ToLower() });
            }

            await command.ExecuteNonQueryAsync();

            // GetHistory closes the shared connection itself, so the close check below normally
            // finds it already closed.
            var jsonString = await GetHistory(email);

            var encrypted = await EncryptPlainText(jsonString);

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Records one question in the history and returns a fresh id, encrypted. Up to three
        /// statements run in order: an insert that skips duplicates, an update that fills a missing
        /// profile id, and, when an agent run id is present, an update of the agent columns.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> SaveUserHistory(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }
            // Only the first "||" part is read as the history JSON; anything after it is ignored.
            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            var jsonbody = split[0] ?? string.Empty;
            var model = JsonSerializer.Deserialize<AspNetUserHistoryDto>(jsonbody);
            if (model is null || string.IsNullOrWhiteSpace(model.Email) || string.IsNullOrWhiteSpace(model.Question))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Email and Question are required."
                };
            }

            // The id is generated before the insert and returned even when the insert is skipped
            // as a duplicate, in which case no row carries it.
            var historyId = Guid.NewGuid();

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }
            

            using var command = sameConnection.CreateCommand();

            // The WHERE NOT EXISTS guard makes the insert a no-op when the same email already has
            // the exact trimmed question. The first saved AIResult and Mode stay for repeated
            // questions.
            command.CommandText = @"INSERT INTO public.""AspNetUserHistory""
(
    ""Id"",
    ""Email"",
    ""Question"",
    ""DatabaseConnectionProfileId"",
    ""AIResult"",
    ""Mode"",
    ""CreatedAt""
)
SELECT
    $1,
    $2,
    $3,
    $4,
    $5,
    $6,
    $7
WHERE NOT EXISTS (
    SELECT 1
    FROM public.""AspNetUserHistory""
    WHERE ""Question"" = $3 AND ""Email"" = $2
);";

            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = historyId });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Email.Trim() });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Question.Trim() });
            // A profile id of 0 or less is stored as NULL through IdOrNull.
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = IdOrNull(model.DatabaseConnectionProfileId) });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.AIResult?.Trim() });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Mode?.Trim() });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = DateTime.UtcNow });

            await command.ExecuteNonQueryAsync();

            // The connection is reopened before the next command runs on the same connection.
            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
                await sameConnection.OpenAsync();
            }
            using var command1 = sameConnection.CreateCommand();

            // Fills in the profile id on earlier rows for this question that were saved without
            // one. When the model's own id is missing, this sets NULL to NULL and changes nothing.
            command1.CommandText = @"UPDATE public.""AspNetUserHistory""
SET ""DatabaseConnectionProfileId"" = $1
WHERE ""Question"" = $2 AND ""Email"" = $3
  AND ""DatabaseConnectionProfileId"" IS NULL;";

            command1.Parameters.Add(new Npgsql.NpgsqlParameter { Value = IdOrNull(model.DatabaseConnectionProfileId) });
            command1.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Question!.Trim() });
            command1.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Email.Trim() });

            await command1.ExecuteNonQueryAsync();

            // The agent columns are written only when the model carries an AgentRunId; other
            // models leave them as they are.
            if (model.AgentRunId.HasValue)
            {
                if (sameConnection.State != ConnectionState.Open)
                {
                    await sameConnection.OpenAsync();
                }

                using var command2 = sameConnection.CreateCommand();
                // Overwrites the agent columns on each row matching the trimmed question and
                // email, including a row inserted earlier, so the latest agent run wins.
                command2.CommandText = @"UPDATE public.""AspNetUserHistory""
SET ""AgentRunId"" = $1,
    ""PipelineMode"" = $2,
    ""AgentQueryCount"" = $3,
    ""PrimaryQueryId"" = $4,
    ""AgentTerminationReason"" = $5,
    ""AgentExecutedQueriesJson"" = $6
WHERE ""Question"" = $7 AND ""Email"" = $8
  AND $1 IS NOT NULL;";

                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.AgentRunId });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.PipelineMode?.Trim() ?? DBNull.Value });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.AgentQueryCount ?? DBNull.Value });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.PrimaryQueryId ?? DBNull.Value });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.AgentTerminationReason?.Trim() ?? DBNull.Value });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.AgentExecutedQueriesJson ?? DBNull.Value });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Question!.Trim() });
                command2.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Email.Trim() });

                await command2.ExecuteNonQueryAsync();
            }

            // The reply is a small JSON object with saved set to true and the generated id,
            // whether or not a new row was inserted.
            var responseJson = JsonSerializer.Serialize(new { saved = true, id = historyId });
            var encrypted = await EncryptPlainText(responseJson);

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Stores one agent comparison telemetry record from a decrypted JSON payload. RequestId
        /// must be a non-empty GUID and acts as the idempotency key. Optional values are sent as
        /// SQL NULL when absent.
        /// </summary>
        public async Task<ServiceResult<string>> SaveAgentTelemetry(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            var jsonBody = split[0] ?? string.Empty;
            var model = JsonSerializer.Deserialize<AgentComparisonTelemetryDto>(jsonBody);
            if (model is null || model.RequestId == Guid.Empty)
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "RequestId is required."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();
            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();
            // ON CONFLICT on RequestId turns a resend of the same request into a no-op, so the
            // first record stored for a RequestId is kept.
            command.CommandText = @"INSERT INTO public.""AgentComparisonTelemetry""
(
    ""RequestId"", ""SessionId"", ""Email"", ""Mode"", ""Question"",
    ""StartTime"", ""EndTime"", ""DurationMs"", ""Success"", ""TerminationReason"",
    ""SqlGenerated"", ""ValidationSuccess"", ""ExecutionDurationMs"", ""ResultRowCount"", ""ResultTruncated"",
    ""ModelCallCount"", ""ToolCallCount"", ""PromptTokens"", ""CompletionTokens"", ""ErrorCategory""
)
VALUES
(
    $1, $2, $3, $4, $5,
    $6, $7, $8, $9, $10,
    $11, $12, $13, $14, $15,
    $16, $17, $18, $19, $20
)
ON CONFLICT (""RequestId"") DO NOTHING;";

            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.RequestId });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.SessionId?.Trim() ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.Email?.Trim() ?? DBNull.Value });
            // Mode is trimmed without a null check, so a payload without Mode throws here.
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Mode.Trim() });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.Question?.Trim() ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.StartTime });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.EndTime });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.DurationMs });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.Success });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.TerminationReason ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.SqlGenerated ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ValidationSuccess ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ExecutionDurationMs ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ResultRowCount ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ResultTruncated ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ModelCallCount ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ToolCallCount ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.PromptTokens ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.CompletionTokens ?? DBNull.Value });
            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = (object?)model.ErrorCategory ?? DBNull.Value });

            await command.ExecuteNonQueryAsync();

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<string>
            {
                Success = true,
                Data = "Saved"
            };
        }

        /// <summary>
        /// Finds a table by name among the selected databases and returns its column details,
        /// encrypted. It loads all selected databases' tables through GetTableInfo, compares
        /// trimmed names ignoring case, and queries columns through the matched table's own
        /// connection string.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetTableColumnsAsync(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            EncryptedMessageEnvelope? encrypted = null;
            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            // The first "||" part of the payload is the table name to look for.
            var tableName = split[0] ?? string.Empty;
            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            var tablesInfo = await GetTableInfo(sameConnection);


            foreach (var ti in tablesInfo)
            {
                foreach (var aTable in ti)
                {

                    // Trimming changes the TableInfo objects in place before the comparison.
                    aTable.TableName = aTable.TableName.Trim();

                    if (aTable.TableName.Equals(tableName, StringComparison.OrdinalIgnoreCase))
                    {
                        // The helper is built with 1 as its second argument here, unlike the id
                        // computed in AddTableAndColumns.
                        TableAndColumnHelper _tableAndColumnHelper = new(sameConnection, 1);

                        var tableInfoJson = JsonSerializer.Serialize(await _tableAndColumnHelper.GetTableColumns(tableName, aTable.TableType, aTable.ConnectionString));

                        encrypted = await EncryptPlainText(tableInfoJson);
                        // break leaves only the inner loop, so a table with the same name in a
                        // later database overwrites encrypted, and the last matching database
                        // wins.
                        break;
                    }
                }
            }

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            // A null envelope here means no selected database had a table with that name.
            if (encrypted == null)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "No columns found for the selected table."
                };
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };


        }

        /// <summary>
        /// Returns the table metadata of every selected database as one JSON array of arrays,
        /// encrypted. The shared connection is passed to GetTableInfo without being opened here.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetSelectedTablesAsync()
        {

            var value = string.Empty;

            try
            {
                var sameConnection = _identityDbContext.Database.GetDbConnection();

                var infos = await GetTableInfo(sameConnection);

                var value1 = JsonSerializer.Serialize(infos);
                var encrypted = await EncryptPlainText(value1);

                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = true,
                    Data = encrypted
                };
            }
            catch (Exception e)
            {
                var rows = JsonSerializer.Serialize(new QueryResult
                {
                    Success = false,
                    ErrorMessage = "An error occurred while executing the SQL query: " + e.Message
                });
                // Errors are only logged; the method then falls through to the generic "no data"
                // failure below.
                Console.WriteLine("GetSelectedTablesAsync library error " + e.Message);

            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = false,
                ErrorMessage = "no data"
            };
        }
        /// <summary>
        /// Answers one of two lookups, encrypted as a JSON string array. With name true it returns
        /// each profile alias; with name false it returns the highest QueryWorkspaceTables Id as a
        /// single-element list. Read errors are logged, and "0" is appended to the list.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetDistinctTables(bool name)
        {
            var results = new List<string>();

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();

            if (name)
            {
                command.CommandText = "select \"Alias\" as \"TableName\" from public.\"DatabaseConnectionProfile\";";
            }
            else
            {
                // MAX over an empty table still returns one row holding NULL. GetInt32 then
                // throws, and the catch adds "0", giving ["0"].
                command.CommandText = "SELECT MAX(\"Id\") AS \"Id\" FROM public.\"QueryWorkspaceTables\";";
            }

            try
            {
                using var reader = await command.ExecuteReaderAsync();

                if (!reader.HasRows)
                {
                    // This reply has Success true but no Data, so callers that require Data treat
                    // it as a missing value.
                    return new ServiceResult<EncryptedMessageEnvelope>
                    {
                        Success = true,
                        ErrorMessage = "No tables found.",
                    };
                }

                while (await reader.ReadAsync())
                {
                    if (name)
                    {
                        results.Add(reader.GetString(reader.GetOrdinal("TableName")));                        
                    }
                    else
                    {
                        // The Id is sent as text, so AddTableAndColumns parses it back with
                        // int.TryParse.
                        results.Add(reader.GetInt32(reader.GetOrdinal("Id")).ToString());
                    }
                }
            }
            catch (Exception e)
            {
                 Console.WriteLine("GetDistinctTables error " + e.Message);

                // "0" is appended to anything already read, so a NULL alias partway through gives
                // the aliases read so far followed by "0".
                results.Add("0");
            }

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            var json = JsonSerializer.Serialize(results);
            var encrypted = await EncryptPlainText(json);
            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Builds table synonyms from the active workspace columns and returns them, encrypted.
        /// GetSynonyms must run first, because it refills the _tableColumns list that is read right
        /// after.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetTableSynonym()
        {
            await GetSynonyms();

            if (_tableColumns.Count == 0)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "No table columns found."
                };
            }

            // Distinct relies on TableSynonym's own equality to drop repeated synonyms.
            _tableSynonym = NaturalLanguageTableSynonyms
                .BuildTableSynonyms(_tableColumns)
                .Distinct()
                .ToList();

            var json = JsonSerializer.Serialize(_tableSynonym);
            var encrypted = await EncryptPlainText(json);

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// "Default" reaches the "default" branch because ConnectionLabels compares
        /// case-insensitively. An empty list, including one caused by a swallowed database error,
        /// is reported as "Connection label not found."
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetConnectionLabel()
        {
            var value = await ConnectionLabels("Default");
            if (value.Count == 0)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Connection label not found."
                };
            }

            var value1 = JsonSerializer.Serialize(value);
            var encrypted = await EncryptPlainText(value1);

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Same as GetConnectionLabel, but for the active master rows.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetConnectionLabelMaster()
        {
            var value = await ConnectionLabels("Master");
            if (value.Count == 0)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Connection label not found."
                };
            }

            var value1 = JsonSerializer.Serialize(value);
            var encrypted = await EncryptPlainText(value1);

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Registers tables and columns for the connection rows in the payload. The rows are mapped
        /// to DbConnectionHelpers, and the current highest QueryWorkspaceTables id is read back
        /// from GetDistinctTables as the helper's starting id. The reply is the text "1",
        /// encrypted.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> AddTableAndColumns(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            int Id = 0;
            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            var jsonString = split[0] ?? string.Empty;
            // The first "||" part must be a JSON array of merged grid rows; null or empty input
            // returns "No data received."
            List<MergedConnectionGridRow>? model = JsonSerializer.Deserialize<List<MergedConnectionGridRow>>(jsonString) ?? [];

            if (model.Count == 0)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "No data received."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            List<DbConnectionHelpers> dbConnectionHelpers = [];

            foreach(var row in model)
            {
                dbConnectionHelpers.Add(new DbConnectionHelpers
                {
                    Id = row.Id,
                    ConnectionString = row.ConnectionString,
                    Name = row.AliasName,
                    ProviderName = row.DatabaseType,
                    IsSelected = row.IsSelected
                });
            }

            // GetDistinctTables closes the shared connection before returning, so the helper below
            // receives it closed.
            var resultTable = await GetDistinctTables(name: false);

            if (resultTable == null)
            {
                Id = 0;
            }

            if (resultTable == null)
            {
                Id = 0;
            }
            else if (resultTable is not { Success: true, Data: not null })
            {
                Id = 0;
            }
            else
            {
                var tableIds = await _encryptionService.DecryptAsync(resultTable.Data);
                var decodedTableIds = string.IsNullOrWhiteSpace(tableIds)
                    ? null
                    : JsonSerializer.Deserialize<List<string>>(tableIds);

                // The first element of the decrypted list becomes the id, so ["42"] gives 42, and
                // ["0"], an empty list or unparsable text give 0.
                Id = decodedTableIds is { Count: > 0 } && int.TryParse(decodedTableIds[0], out var parsedId)
                    ? parsedId
                    : 0;
            }

            TableAndColumnHelper _tableAndColumnHelper = new(sameConnection, Id);
            await _tableAndColumnHelper.AddTablesAndColumns(dbConnectionHelpers);

            // The reply is always "1" once AddTablesAndColumns returns; exceptions from the helper
            // propagate instead.
            Id = 1;

            var encrypted = await EncryptPlainText(Id.ToString());

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }


        /// <summary>
        /// Builds one business-concept prompt per requested profile id and returns them as a JSON
        /// array, encrypted. Ints, Roles and ConnectionString are parallel lists matched by
        /// position. The first id becomes the base concept, and each later id becomes a join prompt
        /// against that base.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetTableAndColumns(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            var jsonbody1 = split[0] ?? string.Empty;

            var model = JsonSerializer.Deserialize<TableAndColumns>(jsonbody1);
            if (model is null)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "one or more Ids are required."
                };
            }

            WorkspaceConnectionModel? dbRow = null;
            
            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            // These lists must be present; Roles and ConnectionString also need at least as many
            // elements as Ints, or ElementAt throws.
            if (model.Ints is null || model.Roles is null || model.ConnectionString is null)
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Missing table/column metadata in payload."
                };
            }

            List<string> prompts = [];

            int counter = 0;
            string dbName = string.Empty;
            string name = string.Empty;
            BusinessConcept? baseConcept = null;
            BusinessConcept rightConcept = new();
            string role = string.Empty;

            foreach (var Id in model.Ints)
            {
                List<WorkspaceConnectionModel> rows = [];

                name = string.Empty;

                // counter ties each id to the role and connection string at the same position.
                role = model.Roles.ElementAt(counter);

                var newConnStr = model.ConnectionString.ElementAt(counter);

                // Both the command and the reader are scoped to one iteration, so the reader is
                // disposed before the next id reuses the same connection.
                using var command = sameConnection.CreateCommand();

                // The lateral subqueries aggregate the profile's workspace tables and columns into
                // JSON arrays, and COALESCE turns "none" into an empty array.
                command.CommandText = @"SELECT
     p.""Id"",
     p.""ConnectionId"",
     p.""Alias"",
     p.""DisplayName"",
     p.""DatabaseType"",
     p.""ConnectionString"" AS ""PrimaryConnection"",
     p.""AllowedSchemas"",
     p.""MaxRows"",
     p.""CommandTimeoutSeconds"",
     p.""OpenAIContext"",
     p.""IsSelected"",
     p.""DatabaseConnectionMasterId"",

     COALESCE(list1.""Items"", '[]'::json) AS ""QueryWorkspaceTables"",
     COALESCE(list2.""Items"", '[]'::json) AS ""QueryWorkspaceTableColumns""

 FROM public.""DatabaseConnectionProfile"" p
 LEFT JOIN LATERAL (
     SELECT json_agg(
         json_build_object(
             'id', t1.""Id"",
             'name', t1.""TableName""
         )
         ORDER BY t1.""TableName""
     ) AS ""Items""
     FROM public.""QueryWorkspaceTables"" t1
     WHERE t1.""QueryWorkspaceId"" = p.""Id""
 ) list1 ON TRUE

 LEFT JOIN LATERAL (
     SELECT json_agg(
         json_build_object(
             'id', t2.""Id"",
             'tableName', t2.""TableName"",
             'columnName', t2.""ColumnName""
         )
         ORDER BY t2.""TableName"", t2.""ColumnName""
     ) AS ""Items""
     FROM public.""QueryWorkspaceTableColumns"" t2
     WHERE t2.""QueryWorkspaceId"" = p.""Id""
 ) list2 ON TRUE
 WHERE p.""Id"" = $1
 ORDER BY p.""DisplayName"";	";

                // The parameter is typed as an integer so that $1 compares against the integer Id
                // column.
                command.Parameters.Clear();
                command.Parameters.Add(new Npgsql.NpgsqlParameter
                {
                    NpgsqlDbType = NpgsqlTypes.NpgsqlDbType.Integer,
                    Value = Id
                });

                using var reader = await command.ExecuteReaderAsync();

                if (!reader.HasRows)
                {
                    // One id with no profile ends the whole request, discarding prompts already
                    // built.
                    return new ServiceResult<EncryptedMessageEnvelope>
                    {
                        Success = false,
                        ErrorMessage = "Workspace not found."
                    };
                }
                while (await reader.ReadAsync())
                {
                    // dbRow ends up as the last row read; MaxRows, CommandTimeoutSeconds,
                    // IsSelected and the master id must be non-null or their typed reads throw.
                    dbRow = new WorkspaceConnectionModel
                    {
                        Id = reader.GetInt32(reader.GetOrdinal("Id")),
                        ConnectionId = reader["ConnectionId"]?.ToString(),
                        Alias = reader["Alias"]?.ToString(),
                        DisplayName = reader["DisplayName"]?.ToString(),
                        DatabaseType = reader["DatabaseType"]?.ToString(),
                        PrimaryConnection = reader["PrimaryConnection"]?.ToString(),
                        AllowedSchemas = reader["AllowedSchemas"]?.ToString(),
                        MaxRows = reader.GetInt32(reader.GetOrdinal("MaxRows")),
                        CommandTimeoutSeconds = reader.GetInt32(reader.GetOrdinal("CommandTimeoutSeconds")),
                        OpenAIContext = reader["OpenAIContext"]?.ToString(),
                        IsSelected = reader.GetBoolean(reader.GetOrdinal("IsSelected")),
                        DatabaseConnectionMasterId = reader.GetInt32(reader.GetOrdinal("DatabaseConnectionMasterId")),
                    };

                    string tablesJson = reader["QueryWorkspaceTables"]?.ToString() ?? "[]";
                    // The aggregated JSON is deserialized into typed lists, and "[]" yields an
                    // empty list.
                    dbRow!.QueryWorkspaceTables = JsonSerializer.Deserialize<List<QueryWorkspaceTableModel>>(tablesJson) ?? [];

                    string columnsJson = reader["QueryWorkspaceTableColumns"]?.ToString() ?? "[]";
                    dbRow.QueryWorkspaceTableColumns = JsonSerializer.Deserialize<List<QueryWorkspaceTableColumnModel>>(columnsJson) ?? [];

                    rows.Add(dbRow);
                }

                if (dbRow is null)
                {
                    return new ServiceResult<EncryptedMessageEnvelope>
                    {
                        Success = false,
                        ErrorMessage = "Workspace not found."
                    };
                }


                dbRow!.Role = role;
                // The concept name comes from the alias of the first row returned for this id.
                name = rows.FirstOrDefault()?.Alias ?? string.Empty;
                string prompt = string.Empty;


                if (counter == 0)
                {

                    // The database name is the InitialCatalog value parsed from this id's
                    // connection string, or an empty string when parsing returns null.
                    var parts = StrictSqlSafetyValidator.GetPropertyValue(newConnStr);
                    dbName = parts?.InitialCatalog ?? string.Empty;

                    baseConcept = BusinessConceptHelper.CreateBusinessConcept(name, role, rows, dbName);
                    var optionalJoinsToTheLeft = rows.Where(r => r.IsSelected).ToList();
                    string leftId = baseConcept.BusinessConceptId.ToString();

                    prompt = BusinessConceptFormatter.ToBusinessConceptPrompt(baseConcept, dbName);
                }
                else
                {
                    var parts = StrictSqlSafetyValidator.GetPropertyValue(newConnStr);
                    var alias1 = parts?.InitialCatalog ?? string.Empty;

                    if (baseConcept is null)
                    {
                        return new ServiceResult<EncryptedMessageEnvelope>
                        {
                            Success = false,
                            ErrorMessage = "Left concept is missing."
                        };
                    }

                    rightConcept = BusinessConceptHelper.CreateBusinessConcept(name, role, rows, alias1);

                    // Each join prompt pairs the base concept and database name from the first id
                    // with the current one. For ids [a, b, c] the prompts are concept(a), join(a,
                    // b) and join(a, c).
                    prompt = BusinessConceptFormatter.ToBusinessConceptJoinPrompt(
                        baseConcept.Name, baseConcept, dbName, rightConcept.Name, rightConcept, alias1);
                }

                counter++;

                prompts.Add(prompt);

            }

        // Prompts keep the order of Ints, one per id.
        var businessConceptJson = JsonSerializer.Serialize(prompts);
            var encrypted = await EncryptPlainText(businessConceptJson);
            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }

        /// <summary>
        /// Upserts a connection profile for a user from the master row with the given ConnectionId,
        /// then records whether a registration notice was already sent. The user is identified by
        /// email carried in UserId. The reply is "profileId||code", for example "15||2".
        /// </summary>
        public async Task<ServiceResult<string>> SetConnectionLabel(EncryptedMessageEnvelope envelope)
        {
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            var split = decryptedPayload.Split("||", StringSplitOptions.None);
            var jsonbody1 = split[0] ?? string.Empty;
            var row = JsonSerializer.Deserialize<DatabaseConnectionProfileSummary>(jsonbody1);
            if (row is null)
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Invalid payload."
                };
            }

            // An Id of 0 is rejected, although the upsert below matches on user, connection and
            // alias, not on Id.
            if (row.Id == 0)
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Invalid Id."
                };
            }
            if (string.IsNullOrWhiteSpace(row.ConnectionString))
            {
                return new ServiceResult<string>
                {
                    Success = false,
                    ErrorMessage = "Invalid ConnectionString."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            using var command = sameConnection.CreateCommand();
            // Most column values are copied from the master row. If the master ConnectionId or the
            // user's email matches no row, nothing is inserted and RETURNING yields no value. A
            // repeat for the same user, ConnectionId and alias updates that row instead.
            command.CommandText = @"
            INSERT INTO public.""DatabaseConnectionProfile"" (
                ""UserId"",
                ""ConnectionId"",
                ""DatabaseConnectionMasterId"",
                ""Alias"",
                ""DisplayName"",
                ""DatabaseType"",
                ""ConnectionString"",
                ""AllowedSchemas"",
                ""ReadOnly"",
                ""MaxRows"",
                ""CommandTimeoutSeconds"",
                ""Active"",
                ""OpenAIContext"",
                ""IsSelected"",
                ""CreatedDate"",
                ""ModifiedDate""
            )
            SELECT
                (SELECT u.""Id"" 
                    FROM public.""AspNetUsers"" u 
                    WHERE u.""Email"" = @UserEmail
                    LIMIT 1),
                m.""ConnectionId"",
                @DatabaseConnectionMasterId,
                @AliasName,
                m.""DisplayName"",
                m.""DatabaseType"",
                @ConnectionString,
                m.""AllowedSchemas"",
                m.""ReadOnly"",
                m.""MaxRows"",
                m.""CommandTimeoutSeconds"",
                TRUE,
                m.""OpenAIContext"",
                @IsSelected,
                CURRENT_TIMESTAMP,
                CURRENT_TIMESTAMP
            FROM public.""DatabaseConnectionMaster"" m
            JOIN public.""AspNetUsers"" u
                ON u.""Email"" = @UserEmail
            WHERE m.""ConnectionId"" = @ConnectionId

            ON CONFLICT (""UserId"", ""ConnectionId"", ""Alias"")
            DO UPDATE SET
                ""DisplayName"" = EXCLUDED.""DisplayName"",
                ""DatabaseType"" = EXCLUDED.""DatabaseType"",
                ""ConnectionString"" = EXCLUDED.""ConnectionString"",
                ""AllowedSchemas"" = EXCLUDED.""AllowedSchemas"",
                ""ReadOnly"" = EXCLUDED.""ReadOnly"",
                ""MaxRows"" = EXCLUDED.""MaxRows"",
                ""CommandTimeoutSeconds"" = EXCLUDED.""CommandTimeoutSeconds"",
                ""Active"" = EXCLUDED.""Active"",
                ""OpenAIContext"" = EXCLUDED.""OpenAIContext"",
                ""DatabaseConnectionMasterId"" = EXCLUDED.""DatabaseConnectionMasterId"",
                ""IsSelected"" = EXCLUDED.""IsSelected"",
                ""ModifiedDate"" = CURRENT_TIMESTAMP

            RETURNING ""Id"";
        ";

            // Named @ parameters are used here; row.UserId supplies the email.
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@UserEmail", row.UserId));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@ConnectionId", row.ConnectionId));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@DatabaseConnectionMasterId", row.DatabaseConnectionMasterId));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@AliasName", row.AliasName));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@ConnectionString", row.ConnectionString));
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@IsSelected", row.IsSelected));

            if (command.Connection!.State != ConnectionState.Open)
                await command.Connection.OpenAsync();

            var result = await command.ExecuteScalarAsync();
            // ExecuteScalarAsync returns null when RETURNING produced no row, which happens when
            // the user or master connection is missing.
            if (result is null)
            {
                return new ServiceResult<string> { Success = false, ErrorMessage = "User or connection not found." };
            }
            // The cast requires the returned Id to be a 32-bit integer.
            var Id = (int)result;

            // The code is -1 when the user cannot be found, 1 when the notice was already sent,
            // and 2 when it is marked as sent now.
            var value = await CheckAndUpdateRegistration(row.UserId ?? string.Empty, row.DatabaseType);

            string jsonString = string.Join("", Id.ToString(), "||", value.ToString());

            return new ServiceResult<string>
            {
                Success = true,
                Data = jsonString
            };
        }

        /// <summary>
        /// Checks a user's registration-notice flag and sets it with the current time when it is
        /// not yet set. It returns -1 for an empty email or an unknown user, 1 when the flag is
        /// already true, and 2 after setting it.
        /// </summary>
        async Task<int> CheckAndUpdateRegistration(string email, string databaseType)
        {
            if (string.IsNullOrEmpty(email))
            {
                return -1;
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();
            command.CommandText = @"select ""RegistrationNotificationSent"" from public.""AspNetUsers"" where ""Email"" = @UserEmail;";
            command.Parameters.Add(new Npgsql.NpgsqlParameter("@UserEmail", email));
            var checkResult = await command.ExecuteScalarAsync();
            if (checkResult is null)
            {
                // Null here means no user row; a user whose flag is NULL returns DBNull instead
                // and continues below.
                return -1;
            }
            // Only a boolean true counts as sent, so false and NULL both lead to the update.
            bool sent = checkResult is true;

            if (sent)
            {
                return 1;
            }
            else
            {
                // The connection is reopened before the update reuses it.
                if (sameConnection.State == ConnectionState.Open)
                {
                    await sameConnection.CloseAsync();
                    await sameConnection.OpenAsync();
                }

                using var comm = sameConnection.CreateCommand();

                comm.CommandText = @"update public.""AspNetUsers"" set ""RegistrationNotificationSent"" = True, 
    ""RegistrationNotificationSentUtc"" = NOW()
where ""Email"" = @UserEmail;";
                comm.Parameters.Add(new Npgsql.NpgsqlParameter("@UserEmail", email));

                await comm.ExecuteNonQueryAsync();

                if (sameConnection.State == ConnectionState.Open)
                {
                    await sameConnection.CloseAsync();
                }

                // The shared connection is closed on this path but left open on the earlier
                // returns.
                return 2;
            }

        }

        /// <summary>
        /// Sends a user's question to the AI provider configured in that user's stored keys and
        /// returns the answer, encrypted. The payload's first "||" part is AskQuestion JSON with
        /// URL-escaped email and question. The user's KeyValues select the provider, key, model and
        /// base URL.
        /// </summary>
        public async Task<ServiceResult<EncryptedMessageEnvelope>> GetQuestionData(EncryptedMessageEnvelope envelope)
        {
            AskQuestion model = new();
            var decryptedPayload = await _encryptionService.DecryptAsync(envelope);
            if (string.IsNullOrWhiteSpace(decryptedPayload))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Payload is required."
                };
            }

            try
            {
                var split = decryptedPayload.Split("||", StringSplitOptions.None);
                var body = split[0].Trim();
                model = JsonSerializer.Deserialize<AskQuestion>(body) ?? new AskQuestion();
                model.email = Uri.UnescapeDataString(model.email ?? string.Empty);
                model.question = Uri.UnescapeDataString(model.question ?? string.Empty);
            }
            catch (Exception e)
            {
                Console.WriteLine("GetQuestionData error " + e.Message);
            }

            if (string.IsNullOrWhiteSpace(model.email))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Email is required."
                };
            }
            if (string.IsNullOrWhiteSpace(model.question))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "Question is required."
                };
            }

            var sameConnection = _identityDbContext.Database.GetDbConnection();

            if (sameConnection.State != ConnectionState.Open)
            {
                await sameConnection.OpenAsync();
            }

            using var command = sameConnection.CreateCommand();

            // The exact trimmed email selects one user; only Id, UserName and KeyValues are read.
            command.CommandText = @"SELECT ""Id"", ""UserName"", ""KeyValues""
FROM public.""AspNetUsers""
WHERE ""Email"" = $1
LIMIT 1;";

            command.Parameters.Add(new Npgsql.NpgsqlParameter { Value = model.email?.Trim() });

            using var reader = await command.ExecuteReaderAsync();

            if (!await reader.ReadAsync())
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "User not found."
                };
            }

            var user = new AspNetUserLookupDto
            {
                Id = reader.GetGuid(0),
                UserName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                KeyValues = reader.IsDBNull(2) ? string.Empty : reader.GetString(2)
            };

            // Parses the stored KeyValues into per-provider settings, with a fixed fallback
            // provider name, and resolves the active provider's catalog entry.
            var aiSettings = AiProviderKeyStore.Parse(user.KeyValues, string.Empty, "OpenAI");
            var activeProvider = aiSettings.GetActive();
            var providerInfo = AiProviderCatalog.Resolve(aiSettings.ActiveProvider);

            // The key check applies only to providers whose catalog entry requires an API key.
            if (providerInfo.RequiresApiKey && string.IsNullOrWhiteSpace(activeProvider?.ApiKey))
            {
                return new ServiceResult<EncryptedMessageEnvelope>
                {
                    Success = false,
                    ErrorMessage = "keys are required."
                };
            }

            // A blank stored model falls back to the provider's default model.
            var selectedModel = string.IsNullOrWhiteSpace(activeProvider?.Model)
                ? providerInfo.DefaultModel
                : activeProvider.Model;

            var userService = AiUserServiceFactory.Create(
                activeProvider?.ApiKey ?? string.Empty,
                selectedModel,
                providerInfo,
                activeProvider?.BaseUrl);

            // The question goes to the provider unchanged, and its text answer is encrypted as the
            // reply.
            var llmResponse = await userService.AskAsync(model.question!);

            var encrypted = await EncryptPlainText(llmResponse);

            if (sameConnection.State == ConnectionState.Open)
            {
                await sameConnection.CloseAsync();
            }

            return new ServiceResult<EncryptedMessageEnvelope>
            {
                Success = true,
                Data = encrypted
            };
        }
    }


}
