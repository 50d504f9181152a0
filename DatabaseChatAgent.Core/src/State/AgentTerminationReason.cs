/*
 * Reasons an agent run can end, from normal completion to exceeded limits or failures.
 */
namespace DatabaseChatAgent.Core.State;

public enum AgentTerminationReason
{
    Completed,
    Cancelled,
    MaxStepsReached,
    MaxToolCallsReached,
    MaxModelCallsReached,
    Timeout,
    LoopDetected,
    ModelError,
    ToolError,
    PolicyViolation
}
