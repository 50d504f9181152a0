/*
 * Carries one agent run request: the user's goal, AI credentials, a database connection, and
 * optional model, session, limit, workspace, policy and metric settings.
 */
namespace DatabaseChat.Shared;

using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;

/// <summary>
/// Omitted optional parameters default to null, except MaxRows (200), CommandTimeoutSeconds (30)
/// and OnPremiseOnly (false).
/// </summary>
public sealed record AgentRunRequestDto(
    string UserGoal,
    string OpenAiApiKey,
    string DatabaseType,
    string ConnectionString,
    string? AiProvider = null,
    string? Model = null,
    string? SessionId = null,
    string? InitialCatalog = null,
    int MaxRows = 200,
    int CommandTimeoutSeconds = 30,
    List<WorkspaceConnectionModel>? Workspaces = null,
    SqlValidationPolicyDto? ValidationPolicy = null,
    List<BusinessMetricDefinition>? MetricDefinitions = null,
    bool OnPremiseOnly = false,
    string? ProviderBaseUrl = null);
