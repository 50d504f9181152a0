/*
 * Carries one chat agent request: the user's goal, API key, chosen connection, session and
 * optional provider and metric settings; PrintMembers feeds the record's ToString so the key never
 * appears in text output.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;
using System.Text;

namespace DatabaseChat.Shared;

public sealed record DatabaseChatAgentRequest(
    string UserGoal,
    string OpenAiApiKey,
    MergedConnectionGridRow SelectedConnection,
    ConnectionLabel MatchingConnectionLabel,
    string SessionId,
    List<WorkspaceConnectionModel>? Workspaces = null,
    string? AiProvider = null,
    string? Model = null,
    string? ProviderBaseUrl = null,
    List<BusinessMetricDefinition>? MetricDefinitions = null,
    bool OnPremiseOnly = false)
{
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("UserGoal = ").Append(UserGoal);
        // A null or empty key is written as is, any other value as three asterisks.
        builder.Append(", OpenAiApiKey = ").Append(string.IsNullOrEmpty(OpenAiApiKey) ? OpenAiApiKey : "***");
        // The cast selects Append(object), which writes the value's ToString or nothing for null;
        // lists print their type name, not their items.
        builder.Append(", SelectedConnection = ").Append((object?)SelectedConnection);
        builder.Append(", MatchingConnectionLabel = ").Append((object?)MatchingConnectionLabel);
        builder.Append(", SessionId = ").Append(SessionId);
        builder.Append(", Workspaces = ").Append((object?)Workspaces);
        builder.Append(", AiProvider = ").Append(AiProvider);
        builder.Append(", Model = ").Append(Model);
        builder.Append(", ProviderBaseUrl = ").Append(ProviderBaseUrl);
        builder.Append(", MetricDefinitions = ").Append((object?)MetricDefinitions);
        builder.Append(", OnPremiseOnly = ").Append(OnPremiseOnly.ToString());
        // Returning true makes ToString put a space before the closing brace.
        return true;
    }
}
