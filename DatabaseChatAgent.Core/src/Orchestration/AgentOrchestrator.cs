/*
 * Runs a tool-using agent loop for one goal: the conversation starts with a fixed system prompt
 * and the goal, the model is asked for its next response, and each tool call it requests is
 * executed in order with its result appended before the model is asked again. Policy limits are
 * checked around every model call and before every tool call, and every exit goes through
 * FinishAsync, which stamps and saves the run.
 */
using DatabaseChatAgent.Core.ModelClient;
using DatabaseChatAgent.Core.Policy;
using DatabaseChatAgent.Core.State;
using DatabaseChatAgent.Core.Tools;

namespace DatabaseChatAgent.Core.Orchestration;

public sealed class AgentOrchestrator
{
    private readonly IAgentModelClient _modelClient;
    private readonly AgentToolRegistry _toolRegistry;
    private readonly AgentPolicy _policy;
    private readonly IAgentRunStore _runStore;

    public AgentOrchestrator(
        IAgentModelClient modelClient,
        AgentToolRegistry toolRegistry,
        AgentPolicy policy,
        IAgentRunStore runStore)
    {
        _modelClient = modelClient;
        _toolRegistry = toolRegistry;
        _policy = policy;
        _runStore = runStore;
    }

    private const string SystemPrompt = """
        You are a general-purpose agent. Given a goal, decide which of the available tools (if
        any) to call, in what order, to achieve it. You may call tools multiple times and reason
        between calls. When you have enough information to fully answer the goal, respond with
        plain text and no further tool calls.
        """;

    public async Task<AgentRun> RunAsync(
        string userGoal,
        string sessionId,
        CancellationToken cancellationToken,
        Guid? agentRunId = null)
    {
        var run = new AgentRun
        {
            AgentRunId = agentRunId ?? Guid.NewGuid(),
            SessionId = sessionId,
            UserGoal = userGoal,
            StartTime = DateTimeOffset.UtcNow,
        };

        var messages = new List<AgentMessage>
        {
            AgentMessage.System(SystemPrompt),
            AgentMessage.User(userGoal),
        };

        // Created per run, so repeat counts never carry over; with a threshold of 3 the fourth
        // identical call ends the run.
        var detector = new RepeatedToolCallDetector(_policy.MaxRepeatedToolCalls);
        // Measures the whole run, including time spent inside tools.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        int toolCallCount = 0;
        int modelCallCount = 0;
        int cumulativeInputTokens = 0;

        while (true)
        {
            // A fresh linked source each iteration merges caller cancellation with what is left of
            // the time budget; using var disposes it at the end of the iteration.
            using var modelBudget = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            var remaining = _policy.MaxExecutionTime - stopwatch.Elapsed;
            // Clamped because CancelAfter rejects negative delays; with 90 s allowed and 95 s
            // elapsed, the source is cancelled immediately.
            modelBudget.CancelAfter(remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero);

            AgentModelResponse response;
            try
            {
                response = await _modelClient.GetNextResponseAsync(messages, _toolRegistry.Definitions, modelBudget.Token);
            }
            catch (OperationCanceledException) when (stopwatch.Elapsed > _policy.MaxExecutionTime)
            {
                // Once the budget has run out, a cancellation counts as Timeout even if the
                // caller's token fired.
                return await FinishAsync(run, AgentTerminationReason.Timeout, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return await FinishAsync(run, AgentTerminationReason.Cancelled, cancellationToken);
            }
            catch (Exception ex)
            {
                run.Errors.Add(ex.Message);
                return await FinishAsync(run, AgentTerminationReason.ModelError, cancellationToken);
            }

            modelCallCount++;
            run.ModelCallCount = modelCallCount;
            cumulativeInputTokens += response.PromptTokens ?? 0;
            if (response.PromptTokens is { } prompt) run.TotalPromptTokens = (run.TotalPromptTokens ?? 0) + prompt;
            if (response.CompletionTokens is { } completion) run.TotalCompletionTokens = (run.TotalCompletionTokens ?? 0) + completion;
            // Checked before looking for a final answer, so a response that pushes the sum of
            // reported prompt tokens over the budget ends the run without a FinalResult; with
            // 10000 allowed, prompts of 4000 and 7000 reach 11000 and stop after the second call.
            // Missing counts add zero.
            if (_policy.MaxTotalTokens is { } maxTokens && cumulativeInputTokens > maxTokens)
                return await FinishAsync(run, AgentTerminationReason.MaxModelCallsReached, cancellationToken);

            if (response.ToolCalls.Count == 0)
            {
                run.FinalResult = response.AssistantText;
                return await FinishAsync(run, AgentTerminationReason.Completed, cancellationToken);
            }

            // Added before any tool results so each ToolResult message follows the assistant
            // message that requested it.
            messages.Add(AgentMessage.Assistant(response));

            foreach (var requested in response.ToolCalls)
            {
                // Checked per requested call, so once the MaxModelCalls-th response arrives the
                // run ends before any of its tool calls run.
                if (modelCallCount >= _policy.MaxModelCalls)
                    return await FinishAsync(run, AgentTerminationReason.MaxModelCallsReached, cancellationToken);

                if (stopwatch.Elapsed > _policy.MaxExecutionTime)
                    return await FinishAsync(run, AgentTerminationReason.Timeout, cancellationToken);

                if (toolCallCount >= _policy.MaxToolCalls)
                    return await FinishAsync(run, AgentTerminationReason.MaxToolCallsReached, cancellationToken);

                // Steps and toolCallCount grow together, so the smaller of MaxSteps and
                // MaxToolCalls decides; with the defaults 14 and 20, MaxStepsReached comes first.
                if (run.Steps.Count >= _policy.MaxSteps)
                    return await FinishAsync(run, AgentTerminationReason.MaxStepsReached, cancellationToken);

                // Recorded before execution, so the blocked call itself counts toward the repeat
                // total.
                if (detector.RecordAndCheckExceeded(requested.ToolName, requested.ArgumentsJson))
                    return await FinishAsync(run, AgentTerminationReason.LoopDetected, cancellationToken);

                var toolSw = System.Diagnostics.Stopwatch.StartNew();
                AgentToolExecutionResult toolResult;
                try
                {
                    // Uses the caller's token, not the time budget, so a slow tool is only caught
                    // by the elapsed-time check before the next call.
                    toolResult = await _toolRegistry.ExecuteAsync(requested.ToolName, requested.ArgumentsJson, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    return await FinishAsync(run, AgentTerminationReason.Cancelled, cancellationToken);
                }
                catch (Exception ex)
                {
                    run.Errors.Add($"{requested.ToolName}: {ex.Message}");
                    return await FinishAsync(run, AgentTerminationReason.ToolError, cancellationToken);
                }
                toolSw.Stop();
                toolCallCount++;
                run.ToolCallCount = toolCallCount;
                // A tool that returns a failure does not end the run: the error is logged and its
                // content still goes back to the model.
                if (!toolResult.ToolSucceeded)
                    run.Errors.Add($"{requested.ToolName}: {toolResult.ErrorMessage}");

                var observation = new AgentObservation(
                    Success: toolResult.ToolSucceeded,
                    Content: toolResult.Content,
                    ErrorCategory: toolResult.ErrorCategory,
                    ErrorMessage: toolResult.ErrorMessage,
                    Timestamp: DateTimeOffset.UtcNow,
                    DurationMs: (int)toolSw.Elapsed.TotalMilliseconds,
                    ExternalContent: toolResult.ExternalContent);

                // One step per tool call; StepNumber is its position in Steps, starting at 0.
                run.Steps.Add(new AgentStep
                {
                    StepNumber = run.Steps.Count,
                    Timestamp = observation.Timestamp,
                    ModelResponseText = response.AssistantText,
                    ToolCalls = { new AgentToolCall(requested.ToolName, requested.ArgumentsJson, observation) },
                });

                messages.Add(AgentMessage.ToolResult(requested.CallId, toolResult.Content));

                // A successful, non-blank result from a tool listed in StopAfterSuccessfulTool
                // becomes the answer directly, and any remaining calls from the same response are
                // skipped.
                if (toolResult.ToolSucceeded
                    && !string.IsNullOrWhiteSpace(toolResult.Content)
                    && _policy.StopAfterSuccessfulTool is { } terminalTools
                    && terminalTools.Contains(requested.ToolName))
                {
                    run.FinalResult = toolResult.Content;
                    return await FinishAsync(run, AgentTerminationReason.Completed, cancellationToken);
                }
            }
        }
    }

    /// <summary>
    /// Single exit point for every outcome; it mutates and persists the same run object that
    /// RunAsync returns.
    /// </summary>
    private async Task<AgentRun> FinishAsync(AgentRun run, AgentTerminationReason reason, CancellationToken cancellationToken)
    {
        run.EndTime = DateTimeOffset.UtcNow;
        run.TerminationReason = reason;
        await _runStore.SaveAsync(run, cancellationToken);
        return run;
    }
}
