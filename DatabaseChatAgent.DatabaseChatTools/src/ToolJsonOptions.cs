using System.Text.Json;

namespace DatabaseChatAgent.DatabaseChatTools;

/// <summary>
/// Serializer options the tools use to read the model's arguments.
/// </summary>
internal static class ToolJsonOptions
{
    public static readonly JsonSerializerOptions CaseInsensitive = new() { PropertyNameCaseInsensitive = true };
}
