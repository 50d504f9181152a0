using DatabaseChatAgent.Core.Policy;
using DatabaseChatAgent.Core.State;

namespace DatabaseChatAgent.Api.Contracts;

/// <summary>
/// Wire projection of <see cref="AgentRun"/> for an <c>/agent</c> response.
/// Captures the externally-meaningful state of the run — outcome, answer,
/// aggregated metrics — and the per-step trace.
/// <para>
/// Limits are surfaced so callers can tell whether a termination was
/// caused by hitting a ceiling versus completing cleanly.
/// </para>
/// </summary>
public sealed record AgentRunResponse(
    Guid AgentRunId,
    string SessionId,
    bool Success,
    string? FinalResult,
    string TerminationReason,
    List<string> Errors,
    IReadOnlyList<AgentStepDto> Steps,
    int ModelCallCount,
    int ToolCallCount,
    int DurationMs,
    int? TotalPromptTokens,
    int? TotalCompletionTokens,
    int MaxSteps,
    int MaxToolCalls)
{
    /// <summary>Builds the response payload from a completed <see cref="AgentRun"/>.</summary>
    public static AgentRunResponse From(AgentRun run, AgentPolicy policy)
    {
        // Success is true only for Completed; every other reason, including a null one, reports
        // false. A null reason is sent as "Unknown". A run with no EndTime reports a duration of
        // 0. Otherwise the span is truncated to whole milliseconds: a start of 12:00:00.000 and an
        // end of 12:00:01.2507 give 1250.
        return new AgentRunResponse(
            AgentRunId: run.AgentRunId,
            SessionId: run.SessionId,
            Success: run.TerminationReason == AgentTerminationReason.Completed,
            FinalResult: run.FinalResult,
            TerminationReason: run.TerminationReason?.ToString() ?? "Unknown",
            Errors: run.Errors,
            Steps: [.. run.Steps.Select(AgentStepDto.From)],
            ModelCallCount: run.ModelCallCount,
            ToolCallCount: run.ToolCallCount,
            DurationMs: (int)((run.EndTime ?? run.StartTime) - run.StartTime).TotalMilliseconds,
            TotalPromptTokens: run.TotalPromptTokens,
            TotalCompletionTokens: run.TotalCompletionTokens,
            MaxSteps: policy.MaxSteps,
            MaxToolCalls: policy.MaxToolCalls);
    }
}

/// <summary>
/// One reasoning cycle of the loop, projected for serialization. Carries
/// only the data the consumer cares about: when the model was called,
/// what it produced if intermediate (CoT), and which tools fired.
/// </summary>
public sealed record AgentStepDto(
    int StepNumber,
    DateTimeOffset Timestamp,
    string? ModelResponseText,
    IReadOnlyList<AgentToolCallDto> ToolCalls)
{
    /// <summary>Builds the wire DTO from the step's stored <see cref="AgentStep"/>.</summary>
    public static AgentStepDto From(AgentStep step)
    {
        // The tool calls are copied into a new list, so the DTO holds no deferred query over the
        // stored step.
        return new AgentStepDto(
            StepNumber: step.StepNumber,
            Timestamp: step.Timestamp,
            ModelResponseText: step.ModelResponseText,
            ToolCalls: [.. step.ToolCalls.Select(AgentToolCallDto.From)]);
    }
}

/// <summary>
/// One tool invocation as a wire payload. On a successful call
/// <c>Content</c> is the observation; on a failed call
/// <c>ErrorMessage</c> and <c>ErrorCategory</c> carry the structured
/// failure. <c>ArgumentsJson</c> is included verbatim — it is small,
/// debugger-friendly, and helps the consumer reconstruct what the
/// model intended.
/// </summary>
public sealed record AgentToolCallDto(
    string ToolName,
    string ArgumentsJson,
    bool Success,
    string? Content,
    string? ErrorMessage,
    string? ErrorCategory,
    int DurationMs,
    DateTimeOffset Timestamp,
    string? ExternalContent = null)
{
    /// <summary>Builds the wire DTO from a stored <see cref="AgentToolCall"/>.</summary>
    public static AgentToolCallDto From(AgentToolCall call)
    {
        // The observation is flattened onto the call. A null ErrorCategory is sent as null, not as
        // a string.
        return new AgentToolCallDto(
            ToolName: call.ToolName,
            ArgumentsJson: call.ArgumentsJson,
            Success: call.Observation.Success,
            Content: call.Observation.Content,
            ErrorMessage: call.Observation.ErrorMessage,
            ErrorCategory: call.Observation.ErrorCategory?.ToString(),
            DurationMs: call.Observation.DurationMs,
            Timestamp: call.Observation.Timestamp,
            ExternalContent: call.Observation.ExternalContent);
    }
}
