/*
 * Immutable record pairing an analysis result, kept as JSON text with a summary, with its run and
 * source observation IDs.
 */
using System;
using System.Collections.Generic;

namespace DatabaseChatAgent.DatabaseChatTools.Workspace;

/// <summary>
/// Record equality compares the ID list by its own Equals, so separate lists with equal contents
/// may not match.
/// </summary>
public sealed record AnalysisArtifact(
    Guid ArtifactId,
    Guid AgentRunId,
    string Operation,
    IReadOnlyList<Guid> SourceObservationIds,
    string ResultJson,
    string Summary,
    DateTimeOffset CreatedAt);
