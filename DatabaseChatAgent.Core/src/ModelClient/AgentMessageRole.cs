/*
 * Chat message roles, each mapped by a model client to its wire role.
 */
namespace DatabaseChatAgent.Core.ModelClient;

public enum AgentMessageRole
{
    System,
    User,
    Assistant,
    ToolResult
}
