/*
 * Converts a stored key string into AiProviderSettings and back. Parse accepts either a JSON
 * object, which is the form Serialize writes, or an older "license||key" text form. Blank input or
 * malformed JSON yields the defaults with no credentials. Private mirror records carry the data
 * through System.Text.Json.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace DatabaseChat.Shared;

public static class AiProviderKeyStore
{
    public static AiProviderSettings Parse(string? keyValues, string defaultLicense, string defaultProvider)
    {
        if (string.IsNullOrWhiteSpace(keyValues))
            return new AiProviderSettings(defaultLicense, defaultProvider, new Dictionary<string, AiProviderCredential>());

        // A leading brace selects the JSON path. If deserialization returns null, control falls
        // through to the "||" split below.
        if (keyValues.TrimStart().StartsWith('{'))
        {
            try
            {
                var json = JsonSerializer.Deserialize<AiProviderSettingsJson>(keyValues);
                if (json is not null)
                    return json.ToSettings(defaultLicense, defaultProvider);
            }
            catch (JsonException)
            {
                return new AiProviderSettings(defaultLicense, defaultProvider, new Dictionary<string, AiProviderCredential>());
            }
        }

        // For example, "ABC||sk-1" gives license "ABC" and a credential under "OpenAI" with key
        // "sk-1" and a null Model, while "||sk-1" keeps defaultLicense. ActiveProvider is set to
        // defaultProvider, not "OpenAI", so GetActive finds this credential only when the two
        // names match.
        var parts = keyValues.Split("||");
        var license = parts.Length > 0 && !string.IsNullOrWhiteSpace(parts[0]) ? parts[0] : defaultLicense;
        var legacyKey = parts.Length > 1 ? parts[1].Trim() : string.Empty;

        var credentials = new Dictionary<string, AiProviderCredential>();
        if (!string.IsNullOrWhiteSpace(legacyKey))
            credentials["OpenAI"] = new AiProviderCredential(legacyKey, null!);

        return new AiProviderSettings(license, defaultProvider, credentials);
    }

    public static string Serialize(AiProviderSettings settings) =>
        JsonSerializer.Serialize(AiProviderSettingsJson.From(settings));

    private sealed record AiProviderSettingsJson(
        string License,
        string ActiveProvider,
        Dictionary<string, AiProviderCredentialJson> Credentials)
    {
        public static AiProviderSettingsJson From(AiProviderSettings settings) =>
            new(
                settings.License,
                settings.ActiveProvider,
                settings.Credentials.ToDictionary(
                    kv => kv.Key,
                    kv => new AiProviderCredentialJson(kv.Value.ApiKey, kv.Value.Model, kv.Value.BaseUrl)));

        /// <summary>
        /// A blank License or ActiveProvider falls back to the matching default, and a missing
        /// Credentials map becomes empty.
        /// </summary>
        public AiProviderSettings ToSettings(string defaultLicense, string defaultProvider) =>
            new(
                string.IsNullOrWhiteSpace(License) ? defaultLicense : License,
                string.IsNullOrWhiteSpace(ActiveProvider) ? defaultProvider : ActiveProvider,
                (Credentials ?? new()).ToDictionary(
                    kv => kv.Key,
                    kv => new AiProviderCredential(kv.Value.ApiKey, kv.Value.Model, kv.Value.BaseUrl)));
    }

    private sealed record AiProviderCredentialJson(string ApiKey, string Model, string? BaseUrl = null);
}
