/*
 * Turns a natural-language question and a caller-supplied schema description into SQL for the
 * current connection's dialect by delegating to the shared generation service. ExecuteAsync parses
 * the JSON arguments, rejects a missing question, and fills in defaults for the schema text and
 * the database type. It returns the generated SQL as a successful result without validating or
 * running it. The Description the agent sees depends on the run context: an on-premise-only run
 * appends instructions for a run that, per that text, stops after its first successful
 * execute_sql.
 */
using System.Text.Json;
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChat.Shared.Chat;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

/// <summary>
/// Generates SQL for the current connection's dialect from a natural-language question plus a
/// schema description (typically the output of <see cref="SchemaMetadataTool"/> and
/// <see cref="BusinessContextTool"/>), reusing the shared <see cref="ISqlGenerationService"/>.
/// </summary>
public sealed class SqlGenerationTool : IAgentTool
{
    private readonly IAgentRunContext _runContext;
    private readonly ISqlGenerationService _sqlGenerationService;

    public SqlGenerationTool(IAgentRunContext runContext, ISqlGenerationService sqlGenerationService)
    {
        _runContext = runContext;
        _sqlGenerationService = sqlGenerationService;
    }

    public string Name => "generate_sql";

    /// <summary>
    /// The description is built on every read rather than cached, so it reflects the OnPremiseOnly
    /// flag of the run context this instance was constructed with.
    /// </summary>
    public string Description
    {
        get
        {
            var baseDescription =
                "Generates SQL for the current database connection's dialect from a natural-language question and a " +
                "schema description (combine get_schema and get_business_context output into 'schema' for anything " +
                "beyond a trivial single-table query). Always call validate_sql on the result before calling " +
                "execute_sql. When the question asks for more than one related measure at once - e.g. a comparison " +
                "between two time periods, groups, or categories (\"compare X with last year\", \"year-over-year\", " +
                "\"same period last year\", \"month-over-month\", \"before vs after\"), or a computed dollar/percentage " +
                "change alongside the underlying values - identify EVERY distinct value the question asks for and " +
                "make sure 'naturalLanguageQuery' names all of them explicitly; do not shorten it to only the " +
                "sub-part you generated a query for first. The resulting SQL should return a column for each " +
                "requested value - use conditional aggregation (e.g. SUM(CASE WHEN <period/group condition> THEN " +
                "metric ELSE 0 END) AS Label) to compute each period's or group's total in one query rather than one " +
                "query per period/group. A requested percentage change must be computed as (new - old) / old * 100. " +
                "When the question asks for a specific number of top/largest/highest/lowest/bottom entities (e.g. " +
                "\"three largest customers\", \"top 5 products\"), the query must return exactly that many rows - " +
                "ORDER BY the ranking measure and LIMIT/TOP to that count - not a broader ranking of every entity. " +
                "If an earlier query in this run explored a wider breakdown to work out the ranking, the LAST query " +
                "executed for this question must still be this focused top-N query, since it is what gets shown to " +
                "the user as the primary result. Only reference a table or column that literally appears in " +
                "'schema' - never assume, guess, or invent a table/column name, including plausible-sounding ones " +
                "(e.g. a 'CustomerId' column just because the table is Customers); if something the question " +
                "needs isn't in 'schema', call get_schema/get_business_context again rather than fabricating it. " +
                "The SELECT list must contain only the columns the question actually asks to see - a column " +
                "needed only for a JOIN, WHERE, or GROUP BY does not belong in the SELECT list unless the " +
                "question also asked to see it; do not add an id/name/extra descriptive column 'for context' " +
                "that nobody asked for.";

            // Runs that are not on-premise-only get only the base guidance.
            if (!_runContext.OnPremiseOnly)
            {
                return baseDescription;
            }

            // The appended text tells the agent to look up each metric definition first and to put
            // every requested measure into one query, since that run allows no second query.
            return baseDescription +
                   " This run will stop as soon as execute_sql succeeds once, with no follow-up query and no " +
                   "natural-language answer composed afterward - so generate ONE single, complete query that fully " +
                   "answers the question on its own (joins, aggregation, filtering, and any numeric-scale " +
                   "normalization all included), not a plan that depends on running further queries afterward. " +
                   "Before calling this tool, call get_business_context separately for EACH business metric term " +
                   "the question uses (e.g. revenue, cost, gross profit, margin) - once per term, passing the " +
                   "exact term from the question as 'name' so it matches an authoritative definition if one " +
                   "exists - even though only one query will ever run. Skipping this to save a call is not a " +
                   "valid shortcut: an authoritative definition returned this way MUST be followed exactly in " +
                   "the single query, and there is no follow-up chance to correct an unverified calculation. " +
                   "This also means every measure or comparison the question asks for - not just the first one " +
                   "addressed - must come out of this one query: with no follow-up query and no analysis step " +
                   "afterward, a dollar/percentage change or a second time period/group left out here can " +
                   "never be recovered.";
        }
    }

    /// <summary>
    /// The schema marks both properties as required, but ExecuteAsync itself only enforces the
    /// question. A missing schema is replaced with an empty string.
    /// </summary>
    public string InputSchema => """{"type":"object","properties":{"naturalLanguageQuery":{"type":"string"},"schema":{"type":"string"}},"required":["naturalLanguageQuery","schema"],"additionalProperties":false}""";

    public async Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        // Property names match case-insensitively. A JSON literal null yields a null args object,
        // which the next check turns into a failure, while malformed JSON throws.
        var args = JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);
        if (args is null || string.IsNullOrWhiteSpace(args.NaturalLanguageQuery))
        {
            // The failure is marked non-retryable, since sending the same arguments again would
            // fail the same way.
            return AgentToolExecutionResult.Fail("'naturalLanguageQuery' is required.", isRetryable: false);
        }

        // An unset database type falls back to "sqlserver", so generation targets that dialect
        // instead of failing. The run context's AI user service and the cancellation token are
        // passed through to the generation service.
        var sql = await _sqlGenerationService.GenerateSqlAsync(
            args.NaturalLanguageQuery!,
            args.Schema ?? string.Empty,
            _runContext.Connection.DatabaseType ?? "sqlserver",
            _runContext.AiUserService,
            cancellationToken);

        // The SQL is returned as-is and nothing here checks it, which is why the description
        // directs the agent to run validate_sql before execute_sql.
        return AgentToolExecutionResult.Ok(sql);
    }

    /// <summary>
    /// Both fields are nullable, so an absent property deserializes to null and is handled by the
    /// checks above rather than by the serializer.
    /// </summary>
    private sealed record Args(string? NaturalLanguageQuery, string? Schema);
}
