/*
 * Categories used to classify why a tool execution failed.
 */
namespace DatabaseChatAgent.Core.Tools;

public enum AgentToolErrorCategory
{
    InvalidArguments,
    Unauthorized,
    ValidationFailed,
    ExecutionFailed,
    Timeout,
    Cancelled,
    ResultTooLarge,
    DependencyFailure,
    PolicyViolation
}
