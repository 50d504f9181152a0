namespace DatabaseChatAgent.Core.Tools;

/// <summary>
/// What the model is told about a tool: its name, description and JSON Schema for arguments.
/// </summary>
public sealed record AgentToolDefinition(string Name, string Description, string InputSchema);
