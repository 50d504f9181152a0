using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;
using DatabaseChat.Infrastructure.Data.SqlValidation.Query;
using DatabaseChat.Shared.OpenApiHelpers;

namespace DatabaseChatAgent.DatabaseChatTools.RunContext;

/// <summary>
/// What one agent run works on: its connection, workspaces, catalog, metric definitions, AI
/// service and validation policy. The tools read these instead of taking them from the model.
/// </summary>
public interface IAgentRunContext
{
    Guid AgentRunId { get; }
    ConnectionLabel Connection { get; }
    IReadOnlyList<WorkspaceConnectionModel> Workspaces { get; }
    string InitialCatalog { get; }
    IReadOnlyList<BusinessMetricDefinition>? MetricDefinitions { get; }
    bool OnPremiseOnly { get; }
    IAiUserService AiUserService { get; }
    SqlValidationPolicy? ValidationPolicy { get; }
}

/// <summary>
/// Filled in once per request before the tools run.
/// </summary>
public sealed class AgentRunContext : IAgentRunContext
{
    public Guid AgentRunId { get; set; } = Guid.NewGuid();
    public ConnectionLabel Connection { get; set; } = null!;
    public IReadOnlyList<WorkspaceConnectionModel> Workspaces { get; set; } = [];
    public string InitialCatalog { get; set; } = "";
    public IReadOnlyList<BusinessMetricDefinition>? MetricDefinitions { get; set; }
    public bool OnPremiseOnly { get; set; }
    public IAiUserService AiUserService { get; set; } = null!;
    public SqlValidationPolicy? ValidationPolicy { get; set; }
}
