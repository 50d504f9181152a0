namespace DatabaseChat.DataContracts.Models;

/// <summary>
/// Protocol the client uses to talk to a provider.
/// </summary>
public enum AiProviderWireFormat
{
    /// <summary>
    /// Member order fixes the underlying values, so reordering changes any stored numeric form.
    /// </summary>
    OpenAiCompatible,
    Anthropic,
    Ollama,
}
