/*
 * Immutable outcome record; optional category, duration and external content default to null, zero
 * and null.
 */
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.State;

public sealed record AgentObservation(
    bool Success,
    string Content,
    string ErrorMessage,
    DateTimeOffset Timestamp,
    AgentToolErrorCategory? ErrorCategory = null,
    int DurationMs = 0,
    string? ExternalContent = null);
