/*
 * Checks an agent-proposed SQL statement and, only when it passes, records it in the
 * validated-query store and hands back the store's id for execute_sql to use. Structural
 * SELECT-only validation runs first. The connection's validation policy is applied only after that
 * succeeds, and only if the run context has one. A failure of either check comes back as a
 * successful tool result whose JSON says isValid false and lists the reasons. Missing arguments,
 * by contrast, are reported as non-retryable tool failures. The method does no asynchronous work
 * and wraps each result in a completed task.
 */
using System.Text.Json;
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChatAgent.DatabaseChatTools.Storage;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;

namespace DatabaseChatAgent.DatabaseChatTools.Tools;

/// <summary>
/// Validates a candidate SQL statement - structurally (via <see cref="ISqlValidationService"/>) and,
/// if the run context carries a validation policy, against that policy (via
/// <see cref="ISqlValidationService.ValidateAgainstPolicy"/>) - and, on success, stores the exact
/// validated SQL-plus-purpose pair under a <see cref="Guid"/> ("<c>validatedQueryId</c>") so
/// <see cref="QueryExecutionTool"/> can specify only that id to run it rather than the raw SQL text.
/// <c>purpose</c> is a short human-readable description of why this query is needed — audit/trace
/// metadata only, never an execution-authorization signal (the id itself is what authorizes
/// execution).
/// </summary>
public sealed class SqlValidationTool : IAgentTool
{
    private readonly IAgentRunContext _runContext;
    private readonly ISqlValidationService _sqlValidationService;
    private readonly IValidatedQueryStore _validatedQueryStore;

    public SqlValidationTool(
        IAgentRunContext runContext,
        ISqlValidationService sqlValidationService,
        IValidatedQueryStore validatedQueryStore)
    {
        _runContext = runContext;
        _sqlValidationService = sqlValidationService;
        _validatedQueryStore = validatedQueryStore;
    }

    public string Name => "validate_sql";

    public string Description =>
        "Validates a candidate SQL statement: single SELECT statement only, no comments/stacked statements, " +
        "no dangerous keywords, and - if the connection has a validation policy configured - checked " +
        "against its allowed joins/subqueries/CTEs/objects too. Requires a concise 'purpose' describing " +
        "why this query is needed (e.g. 'current-quarter sales by region') - this is audit/trace " +
        "metadata only, it never affects validation or authorizes execution. On success, returns a " +
        "validatedQueryId. Pass that id (not the SQL text) to execute_sql - execute_sql will not accept " +
        "raw SQL.";

    public string InputSchema => """{"type":"object","properties":{"sql":{"type":"string"},"purpose":{"type":"string"}},"required":["sql","purpose"],"additionalProperties":false}""";

    public Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken)
    {
        var args = JsonSerializer.Deserialize<Args>(argumentsJson, ToolJsonOptions.CaseInsensitive);
        if (args is null || string.IsNullOrWhiteSpace(args.Sql))
        {
            return Task.FromResult(AgentToolExecutionResult.Fail("'sql' is required.", isRetryable: false));
        }

        if (string.IsNullOrWhiteSpace(args.Purpose))
        {
            return Task.FromResult(AgentToolExecutionResult.Fail("'purpose' is required.", isRetryable: false));
        }

        var (structuralOk, structuralError) = _sqlValidationService.ValidateSelectOnly(args.Sql!);
        var allErrors = new List<string>();
        // The flag has three states: null when the policy was not applied, either because none is
        // configured or because structural validation already failed; otherwise it holds the
        // policy's verdict.
        bool? policyValid = null;

        // Because the policy check is skipped after a structural failure, that response reports
        // policyValid as null and an empty errors list, with the reason in structuralError.
        if (structuralOk && _runContext.ValidationPolicy is not null)
        {
            var policy = _sqlValidationService.ValidateAgainstPolicy(args.Sql!, _runContext.ValidationPolicy);
            policyValid = policy.IsValid;
            allErrors.AddRange(policy.Errors);
        }

        // Example: a statement that passes structurally but breaks the policy returns isValid
        // false, structuralValid true, structuralError null, policyValid false and the policy's
        // errors. Nothing is stored, so no id exists for it.
        if (!structuralOk || policyValid == false)
        {
            return Task.FromResult(AgentToolExecutionResult.Ok(JsonSerializer.Serialize(new
            {
                isValid = false,
                structuralValid = structuralOk,
                structuralError = structuralOk ? null : structuralError,
                policyValid,
                errors = allErrors
            })));
        }

        // Reaching this point means either the policy passed or no policy exists. Only the second
        // case adds a note, so the agent can tell the query was checked structurally only.
        var notes = policyValid.HasValue
            ? new List<string>()
            : new List<string> { "No validation policy is configured on this connection - only structural validation was performed." };

        // Stores the exact SQL with the dialect (an empty string when unset), the purpose and the
        // notes. The returned record's Id becomes the validatedQueryId.
        var validatedQuery = _validatedQueryStore.Store(
            args.Sql!, _runContext.Connection.DatabaseType ?? "", args.Purpose!,
            notes);

        // nextStep restates that execute_sql takes the id, not the SQL text.
        return Task.FromResult(AgentToolExecutionResult.Ok(JsonSerializer.Serialize(new
        {
            isValid = true,
            validatedQueryId = validatedQuery.Id,
            structuralValid = structuralOk,
            policyValid,
            notes,
            nextStep = "Call execute_sql with this validatedQueryId - not the SQL text - to run the query."
        })));
    }

    private sealed record Args(string? Sql, string? Purpose);
}
