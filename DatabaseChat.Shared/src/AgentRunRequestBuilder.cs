/*
 * Creates an agent run request from a selected connection grid row, an optional connection label
 * and caller-supplied options, filling in defaults wherever the row or label leaves a value unset.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;

namespace DatabaseChat.Shared;

/// <summary>
/// Builds an <see cref="AgentRunRequestDto"/> from the data a consumer has already
/// selected in the UI or fetched from the API.
/// </summary>
public static class AgentRunRequestBuilder
{
    public static AgentRunRequestDto Build(
        string userGoal,
        string openAiApiKey,
        MergedConnectionGridRow selectedRow,
        ConnectionLabel? matchingConnectionLabel,
        List<WorkspaceConnectionModel>? workspaces = null,
        string? sessionId = null,
        string? aiProvider = null,
        string? model = null,
        string? providerBaseUrl = null,
        List<BusinessMetricDefinition>? metricDefinitions = null,
        bool onPremiseOnly = false)
    {
        // A null row throws here, while the label may be null and then simply yields the default
        // limits.
        ArgumentNullException.ThrowIfNull(selectedRow);

        // Label limits apply only when positive: a null label or a MaxRows of 0 gives 200 rows,
        // and a timeout of -5 gives 30 seconds. A null database type becomes "sqlserver", and a
        // null connection string becomes empty.
        return new(
            userGoal,
            openAiApiKey,
            selectedRow.DatabaseType ?? "sqlserver",
            selectedRow.ConnectionString ?? string.Empty,
            aiProvider,
            model,
            SessionId: sessionId,
            MaxRows: matchingConnectionLabel is { MaxRows: > 0 }
                ? matchingConnectionLabel.MaxRows
                : 200,
            CommandTimeoutSeconds: matchingConnectionLabel is { CommandTimeoutSeconds: > 0 }
                ? matchingConnectionLabel.CommandTimeoutSeconds
                : 30,
            Workspaces: workspaces,
            MetricDefinitions: metricDefinitions,
            OnPremiseOnly: onPremiseOnly,
            ProviderBaseUrl: providerBaseUrl);
    }
}
