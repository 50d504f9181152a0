/*
 * Holds the telemetry of one comparison run as plain settable properties: timing, outcome,
 * generated SQL, validation, result size, and model, tool and token counts. No property is derived
 * from another here.
 */
using System;

namespace DatabaseChat.DataContracts.Models;

/// <summary>Comparison-client telemetry record.</summary>
public sealed class AgentComparisonTelemetryDto
{
    public Guid RequestId { get; set; }
    public string? SessionId { get; set; }

    public string Mode { get; set; } = "Standard";

    public string? Email { get; set; }
    /// <summary>
    /// Starts as null! to satisfy the compiler, so it stays null until a caller assigns it.
    /// </summary>
    public string Question { get; set; } = null!;
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Stored separately from StartTime and EndTime, and nothing here keeps them in step.
    /// </summary>
    public int DurationMs { get; set; }
    public bool Success { get; set; }
    public string? TerminationReason { get; set; }
    public string? SqlGenerated { get; set; }
    public bool? ValidationSuccess { get; set; }
    public int? ExecutionDurationMs { get; set; }
    public int? ResultRowCount { get; set; }
    public bool? ResultTruncated { get; set; }
    public int? ModelCallCount { get; set; }
    public int? ToolCallCount { get; set; }
    public int? PromptTokens { get; set; }
    public int? CompletionTokens { get; set; }
    public string? ErrorCategory { get; set; }
}
