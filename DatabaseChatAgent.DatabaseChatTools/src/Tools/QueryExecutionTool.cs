using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.Policy;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChatAgent.DatabaseChatTools.Storage;
using DatabaseChatAgent.DatabaseChatTools.Workspace;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

/// <summary>
/// Executes a SQL string already confirmed against the active connection's real schema by <see cref="SqlValidationTool"/> — never this
/// tool's own input directly. Takes a validatedQueryId: per-query max-row cap, structured <see cref="AgentToolExecutionResult"/> failures
/// with actionable recovery guidance, and a capped observation-id-keyed result summary that never dumps a full result set back into the
/// model's context.
/// </summary>
public sealed partial class QueryExecutionTool : IAgentTool
{
    private const int PreviewRowCount = 5;

    // Ceiling for this tool's own structured error output, below anything that could dump a full result set back.
    private const int MaxErrorMessageLength = 500;

    // Shared guidance for any schema-mismatch failure class below - the tool itself can't tell WHICH table a hallucinated column was
    // assumed to live on (it has no idea what further tool calls the AI has already made), so it points back at get_schema rather than
    // hardcoding a specific table.
    private const string RecoveryGuidance =
        "Call get_schema again with tableNames for the relevant table(s) to get exact column names, then regenerate and revalidate the SQL - do not ask the user unless get_schema and get_business_context both genuinely can't resolve this.";

    // Heuristic detection only - raw provider messages are never replaced or rewritten unrecognized; a failure that doesn't match any
    // known pattern just gets the same generic missing-column/table guidance appended rather than being labeled as something else.
    private static readonly (Regex Pattern, string Kind)[] SchemaMismatchPatterns =
    [
        (SqlServerInvalidColumnRegex(), "column"),
        (SqlServerInvalidObjectRegex(), "table"),
        (PostgresColumnDoesNotExistRegex(), "column"),
        (PostgresRelationDoesNotExistRegex(), "table"),
        (MySqlUnknownColumnRegex(), "column"),
        (MySqlTableDoesntExistRegex(), "table"),
        (SqliteNoSuchColumnRegex(), "column"),
        (SqliteNoSuchTableRegex(), "table"),
        (SnowflakeObjectDoesNotExistRegex(), "table"),
        (SnowflakeInvalidIdentifierRegex(), "column"),
    ];

    private readonly IAgentRunContext _runContext;
    private readonly IQueryExecutionService _queryExecutionService;
    private readonly IValidatedQueryStore _validatedQueryStore;
    private readonly IAgentAnalysisWorkspace _workspace;
    private readonly QueryBudget _budget;
    private readonly IQueryBudgetTracker _budgetTracker;

    public QueryExecutionTool(
        IAgentRunContext runContext,
        IQueryExecutionService queryExecutionService,
        IValidatedQueryStore validatedQueryStore,
        IAgentAnalysisWorkspace workspace,
        QueryBudget budget,
        IQueryBudgetTracker budgetTracker)
    {
        _runContext = runContext;
        _queryExecutionService = queryExecutionService;
        _validatedQueryStore = validatedQueryStore;
        _workspace = workspace;
        _budget = budget;
        _budgetTracker = budgetTracker;
    }

    public string Name => "execute_sql";

    public string Description
    {
        get
        {
            // Workflow constraint wording belongs with validate_sql (when to run a follow-up at all), not here - execute_sql's own
            // job is the same either way: take an already-validated id and run it. The only thing that differs per profile is how
            // much a failure can be recovered from afterward, which is this tool's own concern.
            var description =
                "Executes a SQL statement that has already passed validate_sql. Takes the validatedQueryId returned by validate_sql - never raw SQL text. " +
                "Call validate_sql first if you don't have one. Returns a compact summary (an observationId, row count, columns, and a small preview) rather than the full result - " +
                "use analyze_results with the observationId for comparisons, rankings, percentage changes, trends, or outliers instead of reasoning over the preview yourself. " +
                "Subject to a per-run query budget; if exhausted, answer using the evidence already gathered.";

            if (_runContext.OnPremiseOnly)
            {
                description +=
                    " IMPORTANT: this run stops as soon as this call succeeds - there is no follow-up call and no chance to run a different query afterward. " +
                    "Only call this tool once you have the single, complete query that fully answers the question - do not use it for an exploratory or diagnostic query first (e.g. to check a column's numeric scale); embed any such check directly inside that one query (see the numeric-semantics guidance in generate_sql's output) instead of verifying it with a separate call to this tool.";
            }

            return description;
        }
    }

    public string InputSchema =>
        """
        {"type":"object","properties":{"validatedQueryId":{"type":"string"}},"required":["validatedQueryId"],"additionalProperties":false}
        """;

    private sealed record Args(string? ValidatedQueryId);

    public async Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        var args = JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);

        if (args is null || string.IsNullOrWhiteSpace(args.ValidatedQueryId))
        {
            return AgentToolExecutionResult.Fail(
                "'validatedQueryId' is required.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.InvalidArguments);
        }

        // The id must be a Guid, which the store is keyed on. Free text (for example raw SQL
        // pasted in place of an id) is rejected here before any lookup, so only SQL that went
        // through the store can ever run.
        if (!Guid.TryParse(args.ValidatedQueryId, out var validatedQueryId))
        {
            return AgentToolExecutionResult.Fail(
                $"'{args.ValidatedQueryId}' is not a valid validatedQueryId. Call validate_sql first and pass the id it returns.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.InvalidArguments);
        }

        // A well-formed Guid that the store does not hold (unknown, or never issued) is also an
        // argument error. It is not retryable because repeating the same id cannot succeed without
        // calling validate_sql again.
        if (!_validatedQueryStore.TryGet(validatedQueryId, out var storedQuery))
        {
            return AgentToolExecutionResult.Fail(
                $"No validated query found for id '{validatedQueryId}'. Call validate_sql first, then pass the validatedQueryId it returns.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.InvalidArguments);
        }

        // Budget counts queries actually executed against the User Schema, not failed recovery retries - a retry loop that burns the
        // whole budget is the failure mode this is standing in for. Deterministic code, not prompt instructions, is what actually enforces it.
        if (_budgetTracker.QueriesExecuted >= _budget.MaxQueriesPerRun)
        {
            return AgentToolExecutionResult.Fail(
                $"Query budget exhausted: {_budgetTracker.QueriesExecuted} of {_budget.MaxQueriesPerRun} queries already run this session. " +
                "Answer using the evidence already gathered rather than running another query.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.PolicyViolation);
        }

        // Only the stored SQL text is executed, never anything from argumentsJson, and always
        // against the run's own connection.
        var result = await _queryExecutionService.ExecutePreValidatedSelectAsync(
            _runContext.Connection,
            storedQuery.Sql,
            cancellationToken);

        if (!result.Success)
        {
            // The connection string is passed so it can be scrubbed from provider messages before
            // they reach the model.
            return AgentToolExecutionResult.Fail(
                BuildExecutionFailureMessage(result.ErrorMessage, _runContext.Connection.ConnectionString),
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.DependencyFailure);
        }

        // A null row or column list is treated as empty, so a successful query with no data still
        // produces an observation with RowCount 0.
        var rows = result.Rows ?? [];
        // Rows are capped after execution, not in the SQL. With MaxRowsPerQuery = 100 and 250 rows
        // returned, 100 are kept and wasTruncated is true.
        var wasTruncated = rows.Count > _budget.MaxRowsPerQuery;
        var returnedRows = wasTruncated ? rows.Take(_budget.MaxRowsPerQuery).ToList() : rows;
        var columns = result.Columns ?? [];

        // Output-size accounting: byte count of what this result will actually cost the model to read (a serialized copy of the compact
        // output summary) - not raw row count alone, since one wide row can cost as much context as many narrow ones.
        var serializedOutputSummary = JsonSerializer.Serialize(new
        {
            success = result.Success,
            errorMessage = result.ErrorMessage,
            columns,
            rows = returnedRows,
            wasTruncated
        });
        var outputByteSize = Encoding.UTF8.GetByteCount(serializedOutputSummary);

        // Reservation happens only after the query has already run. If it fails, the rows are
        // discarded and no observation is stored, so the model sees only the failure text.
        if (!_budgetTracker.TryReserve(returnedRows.Count, outputByteSize, out var reservationFailure))
        {
            return AgentToolExecutionResult.Fail(
                $"Query budget exhausted: {reservationFailure} Answer using the evidence already gathered rather than running another query.",
                isRetryable: false,
                errorCategory: AgentToolErrorCategory.PolicyViolation);
        }

        // The observation is stored before the reply is built, so the observationId in the reply
        // always refers to saved rows that analyze_results can read.
        var observation = _workspace.AddObservation(_runContext.AgentRunId, storedQuery.Id, storedQuery.Purpose, columns, returnedRows, wasTruncated);
        // A zero-row result gets a strong "final answer" note to stop the model from spending
        // budget on confirmation queries.
        var note = observation.RowCount == 0
            ? "This query executed successfully and returned zero rows. Treat this as a complete, valid, FINAL answer: it means no records satisfy the requested condition. Do not run another query to double-check, sanity-check, or 'verify the logic wasn't at fault' - a zero-row result is not evidence of a mistake and needs no confirmation query, and the user does not want to see a broader/unfiltered result set that doesn't answer what they asked. The only valid reason to re-query is concrete evidence - already in hand from get_schema, get_business_context, or an earlier query in this run - that THIS query specifically used the wrong table, column, join, or filter; a general wish to reassure yourself is not concrete evidence. Compose your final answer directly from this zero-row result now."
            : "Full result stored under this observationId - use analyze_results for comparisons/rankings/percentage changes instead of reasoning over just the preview.";

        // The second argument is the larger serialized summary that was measured for the budget.
        // The first is the compact, preview-limited text the model reads.
        return AgentToolExecutionResult.Ok(
            JsonSerializer.Serialize(
                new
                {
                    observationId = observation.ObservationId,
                    purpose = observation.Purpose,
                    rowCount = observation.RowCount,
                    columns,
                    wasTruncated,
                    preview = returnedRows.Take(PreviewRowCount).ToList(),
                    note
                }),
            serializedOutputSummary);
    }

    /// <summary>
    /// Sanitizes and annotates a query execution failure message: a best-effort active-connection-string redaction + length cap -
    /// never a claim of full redaction.
    /// </summary>
    private static string BuildExecutionFailureMessage(string? rawErrorMessage, string? activeConnectionString)
    {
        // A blank provider message becomes a generic one, so the recovery guidance always has text
        // to follow.
        var message = string.IsNullOrWhiteSpace(rawErrorMessage) ? "Query execution failed." : rawErrorMessage!;

        if (!string.IsNullOrWhiteSpace(activeConnectionString))
        {
            // Redaction runs before truncation, so a connection string that straddles the
            // 500-character cut is still replaced as a whole rather than left half visible.
            message = message.Replace(activeConnectionString, "[redacted]", StringComparison.OrdinalIgnoreCase);
        }

        if (message.Length > MaxErrorMessageLength)
        {
            // The cap is 500 characters plus "...", so up to 503 in total before guidance is
            // appended. Patterns are then matched on this truncated text, so an identifier cut off
            // past the limit is missed and gets the generic guidance instead.
            message = message[..MaxErrorMessageLength] + "...";
        }

        // The first matching pattern wins and array order decides ties. Group 1 of every pattern
        // is the identifier.
        foreach (var (pattern, kind) in SchemaMismatchPatterns)
        {
            var match = pattern.Match(message);
            if (match.Success)
            {
                var identifier = match.Groups[1].Value.Trim();
                return $"{message} The {kind} '{identifier}' doesn't exist. {RecoveryGuidance}";
            }
        }

        // Unrecognized provider error: still append the same missing-column/table guidance rather than leaving the raw message bare,
        // so the AI always has a clear "what to do next" even when this specific provider wasn't recognized.
        return $"{message} If this is because an assumed column or table doesn't exist, {char.ToLowerInvariant(RecoveryGuidance[0])}{RecoveryGuidance[1..]}";
    }

    /// <summary>SQL Server / Azure SQL invalid column: "Invalid column name 'X'" (SQL error 207).</summary>
    [GeneratedRegex(@"Invalid column name\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex SqlServerInvalidColumnRegex();

    /// <summary>SQL Server / Azure SQL invalid table/view: "Invalid object name 'X'" (SQL error 208).</summary>
    [GeneratedRegex(@"Invalid object name\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex SqlServerInvalidObjectRegex();

    /// <summary>PostgreSQL invalid column: column "X" does not exist.</summary>
    [GeneratedRegex(@"column\s+""([^""]+)""\s+does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex PostgresColumnDoesNotExistRegex();

    /// <summary>PostgreSQL invalid table/view: relation "X" does not exist.</summary>
    [GeneratedRegex(@"relation\s+""([^""]+)""\s+does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex PostgresRelationDoesNotExistRegex();

    /// <summary>MySQL/MariaDB invalid column: "Unknown column 'X' in ...".</summary>
    [GeneratedRegex(@"Unknown column\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex MySqlUnknownColumnRegex();

    /// <summary>MySQL/MariaDB invalid table/view: "Table 'db.X' doesn't exist".</summary>
    [GeneratedRegex(@"Table\s+'([^']+)'\s+doesn't exist", RegexOptions.IgnoreCase)]
    private static partial Regex MySqlTableDoesntExistRegex();

    /// <summary>SQLite invalid column: no such column: X.</summary>
    [GeneratedRegex(@"no such column:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex SqliteNoSuchColumnRegex();

    /// <summary>SQLite invalid table/view: no such table: X.</summary>
    [GeneratedRegex(@"no such table:\s*(\S+)", RegexOptions.IgnoreCase)]
    private static partial Regex SqliteNoSuchTableRegex();

    /// <summary>Snowflake invalid table/view: "Object 'X' does not exist".</summary>
    [GeneratedRegex(@"[Oo]bject\s+'([^']+)'\s+does not exist", RegexOptions.IgnoreCase)]
    private static partial Regex SnowflakeObjectDoesNotExistRegex();

    /// <summary>Snowflake invalid column: "invalid identifier 'X'".</summary>
    [GeneratedRegex(@"invalid identifier\s+'([^']+)'", RegexOptions.IgnoreCase)]
    private static partial Regex SnowflakeInvalidIdentifierRegex();
}
