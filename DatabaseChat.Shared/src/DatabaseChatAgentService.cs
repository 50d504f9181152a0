/*
 * Runs one agent investigation from start to finish. It builds a run request from the UI request's
 * goal, key, connection, provider and metric settings, then sends it through the gateway. It turns
 * the gateway's result into executed-query views, picks a primary query and builds a trace view
 * model from the result and the selected connection string. It also adds a user-facing message and
 * returns all of this together with timing and the model, tool and token counts.
 */
namespace DatabaseChat.Shared;

/// <summary>
/// Agent-mode service: runs one investigation through the gateway and shapes the result
/// for the UI.
/// Implements <see cref="IDatabaseChatAgentService"/>.
/// </summary>
public sealed class DatabaseChatAgentService : IDatabaseChatAgentService
{
    private IDatabaseChatAgentGateway _gateway;

    public DatabaseChatAgentService(IDatabaseChatAgentGateway gateway)
    {
        _gateway = gateway;
    }

    /// <summary>Runs a multi-step SQL investigation and returns the executed queries and trace.</summary>
    public async Task<DatabaseChatAgentResponse> AskAsync(DatabaseChatAgentRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);

        // startedAt is taken before the request is built and completedAt right after the gateway
        // returns. Duration therefore covers request building plus the remote run, but not the
        // result shaping below.
        var startedAt = DateTimeOffset.UtcNow;

        var agentRequest = AgentRunRequestBuilder.Build(
            userGoal: request.UserGoal,
            openAiApiKey: request.OpenAiApiKey,
            selectedRow: request.SelectedConnection,
            matchingConnectionLabel: request.MatchingConnectionLabel,
            workspaces: request.Workspaces,
            sessionId: request.SessionId,
            aiProvider: request.AiProvider,
            model: request.Model,
            providerBaseUrl: request.ProviderBaseUrl,
            metricDefinitions: request.MetricDefinitions,
            onPremiseOnly: request.OnPremiseOnly);

        // Nothing here catches exceptions, so a disabled mode, a failed HTTP call or an empty body
        // from the gateway propagates to the caller and no partial response is built.
        var result = await _gateway.RunAsync(agentRequest, cancellationToken);

        var completedAt = DateTimeOffset.UtcNow;

        var executedQueries = AgentExecutedQueriesBuilder.Build(result);

        var primaryQueryId = SelectPrimaryQueryId(executedQueries);

        var trace = AgentTraceRenderer.BuildViewModel(result, request.SelectedConnection.ConnectionString);
        var userFacingMessage = AgentTerminationMessages.ToAnswerTabMessage(result, executedQueries);
        return new DatabaseChatAgentResponse(
            result.AgentRunId,
            result.Success,
            result.TerminationReason,
            result.FinalResult,
            userFacingMessage,
            executedQueries,
            primaryQueryId,
            startedAt,
            completedAt,
            completedAt - startedAt,
            trace,
            result.ModelCallCount,
            result.ToolCallCount,
            result.TotalPromptTokens,
            result.TotalCompletionTokens);
    }

    /// <summary>
    /// Picks the scenario's primary query: none when nothing executed, otherwise the last
    /// executed query.
    /// </summary>
    private static Guid? SelectPrimaryQueryId(IReadOnlyList<ExecutedQueryView> queries)
    {
        // Worked cases: zero queries gives null, one query gives its own id, and three queries
        // give the third one's id. The count-of-one branch yields the same id the last-item rule
        // would.
        if (queries.Count == 0)
        {
            return null;
        }

        if (queries.Count == 1)
        {
            return queries[0].QueryId;
        }

        return queries[^1].QueryId;
    }
}
