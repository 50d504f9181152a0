/*
 * Mutable state of one agent run: identity, session, goal and start time are fixed at creation,
 * while steps, counters, errors and outcome are filled in later.
 */
namespace DatabaseChatAgent.Core.State;

public sealed class AgentRun
{
    public required Guid AgentRunId { get; init; }
    public required string SessionId { get; init; }
    public required string UserGoal { get; init; }
    public required DateTimeOffset StartTime { get; init; }
    public DateTimeOffset? EndTime { get; set; }
    public int CurrentStep { get; set; }

    /// <summary>
    /// These lists are get-only, so callers add entries in place rather than replacing the
    /// collection.
    /// </summary>
    public List<AgentStep> Steps { get; } = [];
    public string? FinalResult { get; set; }
    public AgentTerminationReason? TerminationReason { get; set; }
    public List<string> Errors { get; } = [];
    public int ModelCallCount { get; set; }
    public int ToolCallCount { get; set; }
    /// <summary>
    /// These are nullable, so an unset token total stays distinct from a total of zero.
    /// </summary>
    public int? TotalPromptTokens { get; set; }
    public int? TotalCompletionTokens { get; set; }
}
