/*
 * Immutable records carry a SQL validation policy in, and an agent run's outcome with its steps
 * back out.
 */
using System;
using System.Collections.Generic;

namespace DatabaseChat.Shared;

/// <summary>
/// Flags left out allow joins, subqueries, functions and star selects but refuse CTEs, and both
/// name lists default to null.
/// </summary>
public sealed record SqlValidationPolicyDto(
    List<string>? AllowedObjects = null,
    List<string>? AllowedParameters = null,
    bool AllowJoins = true,
    bool AllowSubqueries = true,
    bool AllowFunctions = true,
    bool AllowStarSelect = true,
    bool AllowCtes = false);

/// <summary>
/// Both token totals are nullable, while every count and limit is a plain int.
/// </summary>
public sealed record AgentRunResponseDto(
    Guid AgentRunId,
    string SessionId,
    bool Success,
    string FinalResult,
    string TerminationReason,
    List<string> Errors,
    IReadOnlyList<AgentStepResponseDto> Steps,
    int ModelCallCount,
    int ToolCallCount,
    int DurationMs,
    int? TotalPromptTokens,
    int? TotalCompletionTokens,
    int MaxSteps,
    int MaxToolCalls);

public sealed record AgentStepResponseDto(
    int StepNumber,
    DateTimeOffset Timestamp,
    string ModelResponseText,
    IReadOnlyList<AgentToolCallResponseDto> ToolCalls);
