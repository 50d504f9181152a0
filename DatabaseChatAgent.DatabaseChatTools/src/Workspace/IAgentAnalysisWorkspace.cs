namespace DatabaseChatAgent.DatabaseChatTools.Workspace;

/// <summary>
/// Keeps the query results (observations) and analysis artifacts of agent runs.
/// </summary>
public interface IAgentAnalysisWorkspace
{
    QueryObservation AddObservation(Guid agentRunId, Guid validatedQueryId, string purpose, IReadOnlyList<string> columns, IReadOnlyList<Dictionary<string, object?>> data, bool isTruncated);
    bool TryGetObservation(Guid observationId, Guid agentRunId, out QueryObservation observation);
    AnalysisArtifact AddArtifact(Guid agentRunId, string operation, IReadOnlyList<Guid> sourceObservationIds, string resultJson, string summary);
}
