/*
 * Records for displaying an agent run trace: run totals, errors and warnings, plus numbered steps.
 */
namespace DatabaseChat.Shared;

public sealed record AgentTraceViewModel(
    Guid AgentRunId,
    int DurationMs,
    int ModelCallCount,
    int ToolCallCount,
    string TerminationReason,
    bool Success,
    IReadOnlyList<string> Errors,
    IReadOnlyList<AgentTraceStepViewModel> Steps,
    IReadOnlyList<string> EfficiencyWarnings);

/// <summary>
/// Each step pairs the model's optional response text with the tool calls made in that step.
/// </summary>
public sealed record AgentTraceStepViewModel(
    int StepNumber,
    string? ModelResponseText,
    IReadOnlyList<AgentTraceToolCallViewModel> ToolCalls);
