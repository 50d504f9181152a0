/*
 * Factory helpers build provider-agnostic conversation messages, each setting the role and only
 * the optional fields that role uses.
 */
namespace DatabaseChatAgent.Core.ModelClient;

/// <summary>
/// A provider-agnostic conversation message sent to <see cref="IAgentModelClient"/>.
/// </summary>
public sealed record AgentMessage(
    AgentMessageRole Role,
    string Content,
    string? ToolCallId = null,
    IReadOnlyList<AgentToolCallRequest>? ToolCalls = null)
{
    public static AgentMessage System(string content) =>
        new(AgentMessageRole.System, content);

    public static AgentMessage User(string content) =>
        new(AgentMessageRole.User, content);

    /// <summary>
    /// Carries the response's requested tool calls alongside its text so the conversation history
    /// records what the model asked to run.
    /// </summary>
    public static AgentMessage Assistant(AgentModelResponse response) =>
        new(AgentMessageRole.Assistant, response.AssistantText, ToolCalls: response.ToolCalls);

    public static AgentMessage ToolResult(string toolCallId, string content) =>
        new(AgentMessageRole.ToolResult, content, ToolCallId: toolCallId);
}
