/*
 * Serves one HTTP endpoint that runs a database-chat agent. Startup registers the provider
 * registry, the agent core, the SQL services and six agent tools. Most of these are scoped, so
 * each request gets its own run context, validated-query store, budget and tool instances, while
 * the analysis workspace is one singleton shared by all runs. For each POST to /agent/run the
 * handler picks a provider and fills the scoped run context from the request. It then builds a
 * model client for the provider's wire format, narrows the policy for on-premise-only runs, and
 * maps the finished run to a response.
 */
using DatabaseChat.Application.Interfaces;
using DatabaseChat.DataContracts.Models;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Infrastructure.Data.SqlValidation.Services;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Chat;
using DatabaseChat.Shared.OpenApiHelpers;
using DatabaseChatAgent.Api.AiProviders;
using DatabaseChatAgent.Api.Contracts;
using DatabaseChatAgent.Core.DependencyInjection;
using DatabaseChatAgent.Core.ModelClient;
using DatabaseChatAgent.Core.Orchestration;
using DatabaseChatAgent.Core.Policy;
using DatabaseChatAgent.Core.State;
using DatabaseChatAgent.Core.Tools;
using DatabaseChatAgent.DatabaseChatTools.Policy;
using DatabaseChatAgent.DatabaseChatTools.RunContext;
using DatabaseChatAgent.DatabaseChatTools.Storage;
using DatabaseChatAgent.DatabaseChatTools.Tools;
using DatabaseChatAgent.DatabaseChatTools.Workspace;

var builder = WebApplication.CreateBuilder(args);

// The provider list is read once at startup; a missing Agent:Providers section gives an empty
// registry rather than null.
builder.Services.AddSingleton(new AiProviderRegistry(
    builder.Configuration.GetSection("Agent:Providers").Get<List<AiProviderInfo>>() ?? []));
builder.Services.AddAgentCore(builder.Configuration);

builder.Services.AddScoped<ISchemaMetadataService, SchemaMetadataService>();
builder.Services.AddScoped<IBusinessContextService, BusinessContextService>();
builder.Services.AddScoped<ISqlGenerationService, SqlGenerationService>();
builder.Services.AddScoped<ISqlValidationService, SqlValidationService>();
builder.Services.AddScoped<IQueryExecutionService, QueryExecutionService>();

// One run per request: its context, validated queries and query budget live in the request scope.
builder.Services.AddScoped<AgentRunContext>();
// Forwarding to the concrete registration makes both service types return the same instance per
// request, so values the handler writes are the ones the tools read; a separate
// AddScoped<IAgentRunContext, AgentRunContext> would give the tools a second, empty context.
builder.Services.AddScoped<IAgentRunContext>(sp => sp.GetRequiredService<AgentRunContext>());
builder.Services.AddScoped<IValidatedQueryStore, InMemoryValidatedQueryStore>();
// As a singleton, observations and artifacts outlive the request and are shared across runs;
// lookups take the run id to tell runs apart.
builder.Services.AddSingleton<IAgentAnalysisWorkspace, InMemoryAgentAnalysisWorkspace>();
// The row cap comes from the run context, so QueryBudget must not be resolved before the handler
// sets Connection, which starts as null and would throw; the other limits keep their defaults of 5
// queries and 1,000,000 bytes.
builder.Services.AddScoped(sp => new QueryBudget { MaxRowsPerQuery = sp.GetRequiredService<AgentRunContext>().Connection.MaxRows });
builder.Services.AddScoped<IQueryBudgetTracker, QueryBudgetTracker>();
// All six registrations under one interface make IEnumerable<IAgentTool> resolve every tool, in
// this order.
builder.Services.AddScoped<IAgentTool, SchemaMetadataTool>();
builder.Services.AddScoped<IAgentTool, BusinessContextTool>();
builder.Services.AddScoped<IAgentTool, SqlGenerationTool>();
builder.Services.AddScoped<IAgentTool, SqlValidationTool>();
builder.Services.AddScoped<IAgentTool, QueryExecutionTool>();
builder.Services.AddScoped<IAgentTool, AnalyzeResultsTool>();

var app = builder.Build();

app.MapPost("/agent/run", async (AgentRunRequestDto request, HttpContext http, AiProviderRegistry providers,
    AgentPolicy policy, IAgentRunStore runStore, CancellationToken cancellationToken) =>
{
    // The request's model, key and base URL win over the provider's configured defaults.
    var provider = providers.Resolve(request.AiProvider);
    var model = string.IsNullOrWhiteSpace(request.Model) ? provider.DefaultModel : request.Model;
    // A blank ProviderBaseUrl falls back to the provider's endpoint; a malformed one makes new Uri
    // throw UriFormatException.
    var baseUrl = string.IsNullOrWhiteSpace(request.ProviderBaseUrl) ? provider.Endpoint : new Uri(request.ProviderBaseUrl);

    // Resolving from RequestServices returns the same scoped instance the tools will receive.
    var context = http.RequestServices.GetRequiredService<AgentRunContext>();
    context.Connection = new ConnectionLabel
    {
        DatabaseType = request.DatabaseType,
        ConnectionString = request.ConnectionString,
        MaxRows = request.MaxRows,
        CommandTimeoutSeconds = request.CommandTimeoutSeconds
    };
    // Null workspaces become an empty list and a null catalog becomes "".
    context.Workspaces = request.Workspaces ?? [];
    context.InitialCatalog = request.InitialCatalog ?? "";
    context.MetricDefinitions = request.MetricDefinitions;
    context.OnPremiseOnly = request.OnPremiseOnly;
    // This factory gets the raw ProviderBaseUrl from the request, not the resolved baseUrl.
    context.AiUserService = AiUserServiceFactory.Create(request.OpenAiApiKey, model, provider, request.ProviderBaseUrl);
    // Allowed objects and parameters become case-insensitive sets, so "dbo.Orders" matches
    // "DBO.ORDERS"; null lists become empty sets, and no policy in the request leaves null.
    context.ValidationPolicy = request.ValidationPolicy is { } vp
        ? new SqlValidationPolicy
        {
            AllowedObjects = new(vp.AllowedObjects ?? [], StringComparer.OrdinalIgnoreCase),
            AllowedParameters = new(vp.AllowedParameters ?? [], StringComparer.OrdinalIgnoreCase),
            AllowJoins = vp.AllowJoins,
            AllowSubqueries = vp.AllowSubqueries,
            AllowFunctions = vp.AllowFunctions,
            AllowStarSelect = vp.AllowStarSelect,
            AllowCtes = vp.AllowCtes
        }
        : null;

    // Every format other than Anthropic or Ollama gets the OpenAI client; the Anthropic client
    // takes no base URL, while the Ollama client relies on baseUrl having come from the request or
    // the provider.
    IAgentModelClient modelClient = provider.WireFormat switch
    {
        AiProviderWireFormat.Anthropic => new AnthropicAgentModelClient(request.OpenAiApiKey, model),
        AiProviderWireFormat.Ollama => new OllamaAgentModelClient(baseUrl!, model, request.OpenAiApiKey),
        _ => new OpenAiAgentModelClient(request.OpenAiApiKey, model, endpoint: baseUrl)
    };

    // On-premise-only runs end with the first successful execute_sql.
    var runPolicy = !request.OnPremiseOnly ? policy : new AgentPolicy
    {
        MaxSteps = policy.MaxSteps,
        MaxToolCalls = policy.MaxToolCalls,
        MaxModelCalls = policy.MaxModelCalls,
        MaxExecutionTime = policy.MaxExecutionTime,
        MaxRepeatedToolCalls = policy.MaxRepeatedToolCalls,
        MaxTotalTokens = policy.MaxTotalTokens,
        StopAfterSuccessfulTool = new HashSet<string> { "execute_sql" }
    };

    // The tools are resolved only now, once the run context is filled in.
    var orchestrator = new AgentOrchestrator(
        modelClient, http.RequestServices.GetRequiredService<AgentToolRegistry>(), runPolicy, runStore);
    // Without a session id, the run gets a fresh Guid string; passing context.AgentRunId gives the
    // orchestrator's run the same id that the run context carries.
    var run = await orchestrator.RunAsync(
        request.UserGoal, request.SessionId ?? Guid.NewGuid().ToString(), cancellationToken, context.AgentRunId);
    // The effective policy is passed, so on-premise runs report the narrowed one.
    return AgentRunResponse.From(run, runPolicy);
});

app.Run();

public partial class Program;
