/*
 * Contract for a model backend: send the conversation and tools, get back text or tool-call
 * requests.
 */
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.ModelClient;

public interface IAgentModelClient
{
    Task<AgentModelResponse> GetNextResponseAsync(
        IReadOnlyList<AgentMessage> conversation,
        IReadOnlyCollection<AgentToolDefinition> availableTools,
        CancellationToken cancellationToken);
}
