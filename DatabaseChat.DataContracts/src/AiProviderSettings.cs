using System.Collections.Generic;
using System.Text.Json;

namespace DatabaseChat.Shared;

/// <summary>
/// BYOK credential for a single AI provider. Exactly one credential is
/// active, selected by <see cref="AiProviderSettings.ActiveProvider"/>.
/// </summary>
public sealed record AiProviderCredential(
    string ApiKey,
    string Model,
    string? BaseUrl = null);

/// <summary>
/// Multi-provider credential registry, keyed by provider name
/// (for example <c>"OpenAI"</c>).
/// </summary>
public sealed record AiProviderSettings(
    string License,
    string ActiveProvider,
    IReadOnlyDictionary<string, AiProviderCredential> Credentials)
{
    /// <summary>
    /// Returns the active credential, or <c>null</c> when no credential
    /// is registered for <see cref="ActiveProvider"/>.
    /// </summary>
    public AiProviderCredential? GetActive() =>
        Credentials.TryGetValue(ActiveProvider, out var cred) ? cred : null;
}
