/*
 * Unit tests of AgentOrchestrator's stop conditions. They use a scripted model that asks for the
 * "echo" tool on every call and a tool that returns its arguments unchanged. Run builds an
 * orchestrator over that single tool with an in-memory run store, so each test varies only the
 * model and the AgentPolicy fields.
 */
using DatabaseChatAgent.Core.ModelClient;
using DatabaseChatAgent.Core.Orchestration;
using DatabaseChatAgent.Core.Policy;
using DatabaseChatAgent.Core.State;
using DatabaseChatAgent.Core.Tools;

namespace Agent.Tests;

public class OrchestratorTests
{
    // Asks for the "echo" tool every time; arguments come from the call number when varyArgs is set.
    private sealed class ToolCallingModel(bool varyArgs) : IAgentModelClient
    {
        /// <summary>
        /// Calls counts model requests. It also numbers the call ids and, when varyArgs is set, the
        /// arguments.
        /// </summary>
        public int Calls;
        public IReadOnlyCollection<AgentToolDefinition>? ToolsSeen;

        public Task<AgentModelResponse> GetNextResponseAsync(IReadOnlyList<AgentMessage> conversation,
            IReadOnlyCollection<AgentToolDefinition> availableTools, CancellationToken cancellationToken)
        {
            // Kept so a test can check which tools the orchestrator offered to the model.
            ToolsSeen = availableTools;
            Calls++;
            // With varyArgs false every request is {"n":1}, which is the identical repeat that
            // loop detection watches for. With true the arguments run {"n":1}, {"n":2}, and so on.
            var args = varyArgs ? $"{{\"n\":{Calls}}}" : "{\"n\":1}";
            // The 10 is counted as prompt tokens: three calls give the 30 asserted below.
            return Task.FromResult(new AgentModelResponse("", [new AgentToolCallRequest($"c{Calls}", "echo", args)], 10, 2));
        }
    }

    private sealed class EchoTool : IAgentTool
    {
        public string Name => "echo";
        public string Description => "echoes";
        public string InputSchema => "{\"type\":\"object\"}";
        public Task<AgentToolExecutionResult> ExecuteAsync(string argumentsJson, CancellationToken cancellationToken) =>
            Task.FromResult(AgentToolExecutionResult.Ok(argumentsJson, "external"));
    }

    private static Task<AgentRun> Run(IAgentModelClient model, AgentPolicy policy) =>
        new AgentOrchestrator(model, new AgentToolRegistry([new EchoTool()]), policy, new InMemoryAgentRunStore())
            .RunAsync("goal", "s", CancellationToken.None);

    [Fact]
    public async Task RepeatedIdenticalCallStopsAsLoop()
    {
        var model = new ToolCallingModel(varyArgs: false);
        // With a limit of two repeats, the first two identical calls execute and the third
        // response is stopped before it runs. That gives 2 tool calls, 3 model calls and 3 × 10 =
        // 30 prompt tokens.
        var run = await Run(model, new AgentPolicy { MaxRepeatedToolCalls = 2 });

        Assert.Equal(AgentTerminationReason.LoopDetected, run.TerminationReason);
        Assert.Equal(2, run.ToolCallCount);
        Assert.Equal(3, run.ModelCallCount);
        Assert.Equal(30, run.TotalPromptTokens);
        Assert.Equal("echo", Assert.Single(model.ToolsSeen!).Name);
        Assert.Equal("external", run.Steps[0].ToolCalls[0].Observation.ExternalContent);
    }

    [Fact]
    public async Task ToolCallLimitStopsRun()
    {
        // Varying arguments avoid loop detection, so only MaxToolCalls = 3 ends the run, after
        // three steps.
        var run = await Run(new ToolCallingModel(varyArgs: true), new AgentPolicy { MaxToolCalls = 3 });

        Assert.Equal(AgentTerminationReason.MaxToolCallsReached, run.TerminationReason);
        Assert.Equal(3, run.Steps.Count);
    }

    [Fact]
    public async Task SuccessfulStopToolCompletesWithItsContent()
    {
        // The first successful echo call ends the run, and its output {"n":1} becomes the final
        // result.
        var run = await Run(new ToolCallingModel(varyArgs: true),
            new AgentPolicy { StopAfterSuccessfulTool = new HashSet<string> { "echo" } });

        Assert.Equal(AgentTerminationReason.Completed, run.TerminationReason);
        Assert.Equal("{\"n\":1}", run.FinalResult);
    }

    private sealed class FailingModel : IAgentModelClient
    {
        public Task<AgentModelResponse> GetNextResponseAsync(IReadOnlyList<AgentMessage> conversation,
            IReadOnlyCollection<AgentToolDefinition> availableTools, CancellationToken cancellationToken) =>
            throw new InvalidOperationException("provider down");
    }

    [Fact]
    public async Task ModelFailureEndsRunWithError()
    {
        var run = await Run(new FailingModel(), new AgentPolicy());

        Assert.Equal(AgentTerminationReason.ModelError, run.TerminationReason);
        Assert.Equal("provider down", Assert.Single(run.Errors));
    }
}
