namespace DatabaseChatAgent.Core.Tools;

/// <summary>
/// Outcome of one tool call. ExternalContent carries data for the caller that is not sent back to
/// the model.
/// </summary>
public sealed record AgentToolExecutionResult(
    bool ToolSucceeded,
    string Content,
    string ErrorMessage,
    AgentToolErrorCategory? ErrorCategory = null,
    bool IsRetryable = false,
    string? ExternalContent = null)
{
    public static AgentToolExecutionResult Ok(string content, string? externalContent = null) =>
        new(true, content, "", ExternalContent: externalContent);

    public static AgentToolExecutionResult Fail(
        string errorMessage,
        bool isRetryable = false,
        AgentToolErrorCategory? errorCategory = null) =>
        new(false, errorMessage, errorMessage, errorCategory, isRetryable);
}
