/*
 * Registers the agent's core services: one AgentPolicy built from the "Agent" configuration
 * section, a scoped AgentToolRegistry and a singleton IAgentRunStore backed by
 * InMemoryAgentRunStore.
 */
using DatabaseChatAgent.Core.Policy;
using DatabaseChatAgent.Core.State;
using DatabaseChatAgent.Core.ModelClient;
using DatabaseChatAgent.Core.Tools;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;

namespace DatabaseChatAgent.Core.DependencyInjection;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddAgentCore(this IServiceCollection services, IConfiguration configuration)
    {
        // Configuration is read once, at registration, so later configuration changes don't reach
        // this singleton. Missing keys take the defaults shown, and MaxTotalTokens stays null when
        // unset.
        services.AddSingleton(new AgentPolicy
        {
            MaxSteps = configuration.GetValue("Agent:MaxSteps", 14),
            MaxToolCalls = configuration.GetValue("Agent:MaxToolCalls", 20),
            MaxModelCalls = configuration.GetValue("Agent:MaxModelCalls", 15),
            MaxExecutionTime = TimeSpan.FromSeconds(configuration.GetValue("Agent:MaxExecutionTimeSeconds", 90)),
            MaxRepeatedToolCalls = configuration.GetValue("Agent:MaxRepeatedToolCalls", 3),
            MaxTotalTokens = configuration.GetValue<int?>("Agent:MaxTotalTokens")
        });

        services.AddScoped<AgentToolRegistry>();
        services.AddSingleton<IAgentRunStore, InMemoryAgentRunStore>();
        return services;
    }
}
