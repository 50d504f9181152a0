namespace DatabaseChatAgent.Core.State;

/// <summary>A single tool execution cycle recorded within an agent run.</summary>
public sealed record AgentToolCall(
    string ToolName,
    string ArgumentsJson,
    AgentObservation Observation);
