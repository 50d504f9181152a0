/*
 * Indexes the injected tools by exact, case-sensitive name, lists their definitions for the model,
 * and sends each call to the tool with the matching name.
 */
namespace DatabaseChatAgent.Core.Tools;

/// <summary>
/// The registered tools by name: their definitions for the model, and execution by name.
/// </summary>
public sealed class AgentToolRegistry
{
    private readonly Dictionary<string, IAgentTool> _tools;

    public AgentToolRegistry(IEnumerable<IAgentTool> tools)
    {
        // ToDictionary throws ArgumentException if two tools share a name, so resolving the
        // registry then fails.
        _tools = tools.ToDictionary(t => t.Name, StringComparer.Ordinal);
    }

    /// <summary>
    /// The list is rebuilt on every read.
    /// </summary>
    public IReadOnlyCollection<AgentToolDefinition> Definitions =>
        _tools.Values.Select(t => new AgentToolDefinition(t.Name, t.Description, t.InputSchema)).ToList();

    public Task<AgentToolExecutionResult> ExecuteAsync(string toolName, string argumentsJson, CancellationToken cancellationToken)
    {
        // An unknown name yields a failed, non-retryable result tagged InvalidArguments instead of
        // an exception.
        if (!_tools.TryGetValue(toolName, out var tool))
        {
            return Task.FromResult(AgentToolExecutionResult.Fail(
                $"Unknown tool '{toolName}'.", errorCategory: AgentToolErrorCategory.InvalidArguments));
        }

        return tool.ExecuteAsync(argumentsJson, cancellationToken);
    }
}
