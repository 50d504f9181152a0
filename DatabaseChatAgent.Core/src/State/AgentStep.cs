/*
 * One step: required number and timestamp, optional model text, and a growable tool-call list.
 */
namespace DatabaseChatAgent.Core.State;

public sealed class AgentStep
{
    public required int StepNumber { get; init; }
    public required DateTimeOffset Timestamp { get; init; }
    public string? ModelResponseText { get; init; }

    public List<AgentToolCall> ToolCalls { get; } = [];
}
