using System.Collections.Generic;
using System.Linq;

namespace DatabaseChat.Shared;

/// <summary>
/// Agent-mode execution result for UI surfaces.
/// </summary>
public sealed record DatabaseChatAgentResponse(
    Guid AgentRunId,
    bool Success,
    string TerminationReason,
    string? FinalAnswer,
    string? UserFacingMessage,
    IReadOnlyList<ExecutedQueryView> ExecutedQueries,
    Guid? PrimaryQueryId,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    TimeSpan Duration,
    AgentTraceViewModel TraceSummary,
    int ModelCallCount,
    int ToolCallCount,
    int? TotalPromptTokens,
    int? TotalCompletionTokens)
{
    /// <summary>Convenience: the designated primary query, if any.</summary>
    public ExecutedQueryView? PrimaryQuery =>
        PrimaryQueryId is null ? null : ExecutedQueries.FirstOrDefault(q => q.QueryId == PrimaryQueryId);
}
