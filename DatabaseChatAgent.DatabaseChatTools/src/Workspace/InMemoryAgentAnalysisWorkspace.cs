/*
 * Keeps query observations and analysis artifacts in memory in thread-safe dictionaries keyed by
 * newly generated Guids. Each Add method builds a record stamped with the current UTC time, stores
 * it and returns it so the caller learns its id. Each TryGet method returns an entry only when its
 * stored run id matches the one given, so a known id alone cannot reach another run's items.
 * Nothing here removes entries.
 */
using System.Collections.Concurrent;

namespace DatabaseChatAgent.DatabaseChatTools.Workspace;

public sealed class InMemoryAgentAnalysisWorkspace : IAgentAnalysisWorkspace
{
    private readonly ConcurrentDictionary<Guid, QueryObservation> _observations = new();
    private readonly ConcurrentDictionary<Guid, AnalysisArtifact> _artifacts = new();

    public QueryObservation AddObservation(Guid agentRunId, Guid validatedQueryId, string purpose, IReadOnlyList<string> columns, IReadOnlyList<Dictionary<string, object?>> data, bool isTruncated)
    {
        // A null purpose is stored as an empty string, and the row count is taken from data.Count.
        var observation = new QueryObservation(Guid.NewGuid(), agentRunId, validatedQueryId, purpose ?? "", columns, data.Count, isTruncated, data, DateTimeOffset.UtcNow);
        _observations[observation.ObservationId] = observation;
        return observation;
    }

    public bool TryGetObservation(Guid observationId, Guid agentRunId, out QueryObservation observation)
    {
        if (_observations.TryGetValue(observationId, out var found) && found.AgentRunId == agentRunId)
        {
            observation = found;
            return true;
        }

        // On a miss or a run mismatch the out value is null despite its non-nullable type, so
        // callers must check the returned bool first.
        observation = null!;
        return false;
    }

    /// <summary>
    /// Returns a snapshot copy of observations from every run, in no guaranteed order.
    /// </summary>
    public IReadOnlyList<QueryObservation> Observations => [.. _observations.Values];

    public AnalysisArtifact AddArtifact(Guid agentRunId, string operation, IReadOnlyList<Guid> sourceObservationIds, string resultJson, string summary)
    {
        var artifact = new AnalysisArtifact(Guid.NewGuid(), agentRunId, operation, sourceObservationIds, resultJson, summary, DateTimeOffset.UtcNow);
        _artifacts[artifact.ArtifactId] = artifact;
        return artifact;
    }

    public bool TryGetArtifact(Guid artifactId, Guid agentRunId, out AnalysisArtifact artifact)
    {
        if (_artifacts.TryGetValue(artifactId, out var found) && found.AgentRunId == agentRunId)
        {
            artifact = found;
            return true;
        }

        artifact = null!;
        return false;
    }
}
