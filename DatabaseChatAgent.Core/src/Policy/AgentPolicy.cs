namespace DatabaseChatAgent.Core.Policy;

/// <summary>
/// Execution limits enforced by the orchestrator.
/// </summary>
public sealed class AgentPolicy
{
    public int MaxSteps { get; init; } = 14;
    public int MaxToolCalls { get; init; } = 20;
    public int MaxModelCalls { get; init; } = 15;
    /// <summary>
    /// Checked before each model call and each tool call; a tool already running is not cut off by
    /// this limit.
    /// </summary>
    public TimeSpan MaxExecutionTime { get; init; } = TimeSpan.FromSeconds(90);
    /// <summary>
    /// With 3, three identical tool-and-arguments calls run; the fourth ends the run.
    /// </summary>
    public int MaxRepeatedToolCalls { get; init; } = 3;

    /// <summary>
    /// Optional cumulative input-token budget. Null disables the check.
    /// </summary>
    public int? MaxTotalTokens { get; init; }

    /// <summary>
    /// Optional set of tool names whose successful, substantive result ends the run
    /// and is used as the answer. Leave <see langword="null"/> to always take the
    /// final answer from model output.
    /// </summary>
    public IReadOnlySet<string>? StopAfterSuccessfulTool { get; init; }
}
