/*
 * Describes one provider by display name, default model, optional endpoint and billing link. A new
 * entry assumes the OpenAI-compatible wire format and an API key unless these are set otherwise.
 */
namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// One entry of the AI provider catalog.
/// </summary>
public sealed class AiProviderInfo
{
    public string Name { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string DefaultModel { get; set; } = string.Empty;
    public Uri? Endpoint { get; set; }
    public string? BillingUrl { get; set; }
    public AiProviderWireFormat WireFormat { get; set; } = AiProviderWireFormat.OpenAiCompatible;
    public bool RequiresApiKey { get; set; } = true;
}
