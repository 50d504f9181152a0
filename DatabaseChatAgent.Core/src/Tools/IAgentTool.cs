/*
 * A tool the model can call, described by name, description and JSON schema.
 */
namespace DatabaseChatAgent.Core.Tools;

public interface IAgentTool
{
    string Name { get; }
    string Description { get; }
    string InputSchema { get; }
    Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken);
}
