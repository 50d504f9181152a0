namespace DatabaseChatAgent.DatabaseChatTools.Workspace;

/// <summary>
/// Compact result handle exposed to the model. It contains schema-based sample rows,
/// never raw DataTable or DataSet objects.
/// </summary>
public sealed record QueryObservation(
    Guid ObservationId,
    Guid AgentRunId,
    Guid ValidatedQueryId,
    string Purpose,
    IReadOnlyList<string> Columns,
    int RowCount,
    bool IsTruncated,
    IReadOnlyList<Dictionary<string, object?>> Data,
    DateTimeOffset CreatedAt);
