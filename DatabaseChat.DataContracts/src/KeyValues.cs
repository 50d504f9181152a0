using DatabaseChat.Shared;

namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// The settings page's view of the stored AI provider settings and licence.
/// </summary>
public class KeyValues
{
    public string? License { get; set; }
    public string? UserId { get; set; }
    public string? ActiveProvider { get; set; } = "OpenAI";
    public Dictionary<string, AiProviderCredential> ProviderCredentials { get; set; } = new();
}
