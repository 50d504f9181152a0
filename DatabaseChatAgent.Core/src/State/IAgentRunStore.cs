/*
 * Saves agent runs and fetches them by id, with a nullable result.
 */
namespace DatabaseChatAgent.Core.State;

public interface IAgentRunStore
{
    Task SaveAsync(AgentRun run, CancellationToken cancellationToken);
    Task<AgentRun?> GetAsync(Guid agentRunId, CancellationToken cancellationToken);
}
