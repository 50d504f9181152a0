namespace DatabaseChat.Shared;

/// <summary>
/// Client-neutral view model for a single agent tool call. UI clients should render from
/// this instead of wiring trace parsing logic themselves.
/// </summary>
/// <remarks>
/// Fields that are not guaranteed by the backend (e.g. <see cref="ResultRowCount"/> is only known
/// on success) are nullable and simply omitted when not applicable for a given tool kind.
/// </remarks>
public sealed record AgentTraceToolCallViewModel(
    string ToolName,
    string ArgumentsJson,
    bool Success,
    int DurationMs,
    string DisplayContent,
    bool? ValidationValid,
    int? ResultRowCount,
    bool? ResultTruncated,
    Guid? ObservationId = null,
    string? Purpose = null,
    Guid? ArtifactId = null,
    string? AnalysisSummary = null);
