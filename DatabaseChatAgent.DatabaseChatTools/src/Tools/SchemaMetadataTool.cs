/*
 * Answers the agent's get_schema call with JSON describing the current connection's tables and,
 * for some of them, their columns. ExecuteAsync first loads every table through the schema service
 * and then picks which tables get column lookups. When the schema has at most
 * EagerColumnFetchTableCountThreshold tables, it looks up all of them plus any requested names;
 * otherwise it looks up only the requested names. Those lookups run concurrently, and the results
 * are merged into one payload holding a tables list and a columns map keyed by table name.
 * Connection details are read from the shared run context on each call.
 */
using System.Text.Json;
using DatabaseChat.Shared.Helpers.BusinessConcepts;
using DatabaseChatAgent.Core.Tools;
using DatabaseChat.Application.Interfaces;
using DatabaseChatAgent.DatabaseChatTools.RunContext;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

/// <summary>
/// Lists tables (and optionally their columns) on the current connection,
/// reusing the shared <see cref="ISchemaMetadataService"/>.
/// </summary>
public sealed class SchemaMetadataTool : IAgentTool
{
    /// <summary>
    /// Table count at or below which column metadata is fetched eagerly for every table.
    /// </summary>
    private const int EagerColumnFetchTableCountThreshold = 30;

    private readonly IAgentRunContext _runContext;
    private readonly ISchemaMetadataService _schemaMetadataService;

    public SchemaMetadataTool(IAgentRunContext runContext, ISchemaMetadataService schemaMetadataService)
    {
        _runContext = runContext;
        _schemaMetadataService = schemaMetadataService;
    }

    public string Name => "get_schema";

    /// <summary>
    /// The threshold is interpolated into the text, so the number the agent reads always equals the
    /// constant the code checks.
    /// </summary>
    public string Description =>
        "Lists the tables available on the current database connection. For a small schema (a " +
        $"typical single-application database, up to {EagerColumnFetchTableCountThreshold} tables), " +
        "column names/types for every table are included automatically, even without passing " +
        "'tableNames' - call this once with no arguments first and check the response before asking " +
        "for specific tables again. For a larger schema, table names only are returned by default - " +
        "pass 'tableNames' to also get exact column names/types for those specific tables (a narrower " +
        "follow-up call). A foreign-key-shaped column (one ending in Id/Number/Code whose name " +
        "matches another table's primary-key-shaped column) is the normal, expected way to join two " +
        "real tables - use it with no need for get_business_context to separately approve it first; " +
        "that tool only adds an override for the less common case where naming alone is ambiguous or " +
        "misleading. If SQL execution fails because an assumed column or table doesn't exist, call " +
        "this again with tableNames for the relevant table(s) to get exact column names before " +
        "regenerating SQL - do not ask the user unless this and get_business_context both come back " +
        "empty for the table(s) in question. If they do come back empty, your final answer to the " +
        "user must clearly state that the specific database, table, or column the question required " +
        "doesn't exist - name it explicitly, don't give a vague 'unable to complete this' response.";

    /// <summary>
    /// The only argument is an optional array of table names, and the schema disallows any other
    /// property.
    /// </summary>
    public string InputSchema => """{"type":"object","properties":{"tableNames":{"type":"array","items":{"type":"string"}}},"additionalProperties":false}""";

    public async Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        // Null connection fields become empty strings, so the service calls always receive
        // non-null arguments.
        var databaseType = _runContext.Connection.DatabaseType ?? string.Empty;
        var connectionString = _runContext.Connection.ConnectionString ?? string.Empty;

        var allTables = await _schemaMetadataService.GetTablesAndColumnsAsync(databaseType, connectionString);
        // A null result is treated as an empty schema. With zero tables the count is under the
        // threshold, so only explicitly requested names get column lookups.
        allTables ??= [];

        var tablesAll = allTables
            .Select(t => new { schemaName = t.SchemaName, tableName = t.TableName, tableType = t.TableType })
            .ToList();

        // Empty or whitespace arguments mean no tables were requested. Malformed JSON makes
        // Deserialize throw rather than being reported as a tool failure.
        var requestedTables = string.IsNullOrWhiteSpace(argumentsJson)
            ? null
            : JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);
        var requestedTableNames = requestedTables?.TableNames ?? Array.Empty<string>();

        // Example: with 12 tables and tableNames ["Orders", "Foo"], all 12 names plus "Foo" are
        // looked up, and Union drops the duplicate "Orders". With 45 tables and no tableNames,
        // nothing is looked up and columns comes back empty.
        IEnumerable<string> namesToFetch = tablesAll.Count > EagerColumnFetchTableCountThreshold
            ? requestedTableNames
            : tablesAll.Select(t => t.tableName).Union(requestedTableNames);

        // Blank names are skipped and Distinct removes repeats, so each remaining name gets
        // exactly one GetColumnsAsync call, all awaited together.
        var results = await Task.WhenAll(namesToFetch
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Distinct()
            .Select(async tableName =>
            {
                try
                {
                    var rows = await _schemaMetadataService.GetColumnsAsync(
                        tableName, databaseType, connectionString);
                    var columns = rows
                        .Select(c => new
                        {
                            schemaName = c.SchemaName,
                            columnName = c.ColumnName,
                            dataType = c.DataType,
                            characterMaximumLength = c.CharacterMaximumLength,
                            semanticRole = NumericSemanticDetector.Detect(c.ColumnName)
                        })
                        .ToList();
                    // Casting to object? gives the success branch and the catch branch the same
                    // tuple type, so Task.WhenAll can collect them in one array.
                    return (tableName, (object?)columns);
                }
                catch (Exception ex)
                {
                    // An unknown table name gets an empty list; a failed lookup reports its error.
                    return (tableName, (object?)new { error = ex.Message });
                }
            }));

        var columnsByTableObjects = new Dictionary<string, object>();
        // Each looked-up table appears under columns with its column list, or with the error its
        // lookup failed with.
        foreach (var (tableName, columns) in results)
        {
            if (columns != null)
            {
                columnsByTableObjects[tableName] = columns;
            }
        }

        var payload = new
        {
            tables = tablesAll,
            columns = columnsByTableObjects
        };

        // The result is always Ok, even when individual column lookups failed, because those
        // failures are carried inside the payload.
        return AgentToolExecutionResult.Ok(JsonSerializer.Serialize(payload));
    }

    private sealed record Args(string[]? TableNames);
}
