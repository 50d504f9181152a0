/*
 * Keeps agent runs in a concurrent in-memory dictionary keyed by run id.
 */
using System.Collections.Concurrent;

namespace DatabaseChatAgent.Core.State;

public sealed class InMemoryAgentRunStore : IAgentRunStore
{
    private readonly ConcurrentDictionary<Guid, AgentRun> _runs = new();

    public Task SaveAsync(AgentRun run, CancellationToken cancellationToken)
    {
        // Saving under an existing id replaces the earlier entry.
        _runs[run.AgentRunId] = run;
        return Task.CompletedTask;
    }

    public Task<AgentRun?> GetAsync(Guid agentRunId, CancellationToken cancellationToken)
    {
        // An unknown id leaves run null, so the returned task yields null.
        _runs.TryGetValue(agentRunId, out var run);
        return Task.FromResult(run);
    }
}
