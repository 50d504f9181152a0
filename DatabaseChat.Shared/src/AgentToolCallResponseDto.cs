/*
 * Record describing one agent tool call: its JSON arguments, outcome, error details, duration and
 * timestamp.
 */
namespace DatabaseChat.Shared;

public sealed record AgentToolCallResponseDto(
    string ToolName,
    string ArgumentsJson,
    bool Success,
    string Content,
    string? ErrorMessage,
    string? ErrorCategory,
    int DurationMs,
    DateTimeOffset Timestamp,
    string? ExternalContent = null);
