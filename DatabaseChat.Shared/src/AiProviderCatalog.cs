/*
 * Holds a fixed, ordered list of AI provider entries and maps a provider name onto one of them.
 * Each entry pairs a lookup name with a display label, a default model, an optional base endpoint
 * and an optional billing page. Only some entries set a wire format or an API-key requirement; the
 * rest keep whatever defaults the entry type gives those properties. Resolve searches the list by
 * name and never returns null, because any name it cannot match falls back to the first entry.
 */
using DatabaseChat.DataContracts.Models;

namespace DatabaseChat.Shared;

/// <summary>
/// Catalog of selectable AI providers and their default models.
/// </summary>
public static class AiProviderCatalog
{
    /// <summary>
    /// Order matters: Resolve returns index 0 for any unmatched, null or empty name, so putting a
    /// different entry first changes the default provider for every unrecognised name.
    /// </summary>
    public static readonly IReadOnlyList<AiProviderInfo> All = new[]
    {
        new AiProviderInfo
        {
            // Name is the key Resolve compares with OrdinalIgnoreCase, so names must stay distinct
            // ignoring case. If two matched, FirstOrDefault would always return the earlier one
            // and the later one could never be resolved. For example, "groq" resolves to the Groq
            // entry and not to Grok, because the two names differ in one letter.
            Name = "OpenAI",
            DisplayName = "OpenAI",
            DefaultModel = "gpt-5.4",
            Endpoint = null,
            BillingUrl = "https://platform.openai.com/settings/organization/billing"
        },
        new AiProviderInfo
        {
            Name = "Grok",
            DisplayName = "Grok (xAI)",
            DefaultModel = "grok-4.6",
            Endpoint = new Uri("https://api.x.ai/v1"),
            BillingUrl = "https://console.x.ai"
        },
        new AiProviderInfo
        {
            Name = "Claude",
            DisplayName = "Claude (Anthropic)",
            DefaultModel = "claude-opus-5",
            Endpoint = null,
            BillingUrl = "https://console.anthropic.com/settings/billing",
            WireFormat = AiProviderWireFormat.Anthropic
        },
        new AiProviderInfo
        {
            Name = "Gemini",
            DisplayName = "Google Gemini",
            DefaultModel = "gemini-3-flash",
            Endpoint = new Uri("https://generativelanguage.googleapis.com/v1beta/openai"),
            BillingUrl = "https://aistudio.google.com"
        },
        new AiProviderInfo
        {
            Name = "Groq",
            DisplayName = "Groq",
            DefaultModel = "openai/gpt-oss-120b",
            Endpoint = new Uri("https://api.groq.com/openai/v1"),
            BillingUrl = "https://console.groq.com"
        },
        new AiProviderInfo
        {
            Name = "Mistral",
            DisplayName = "Mistral AI",
            DefaultModel = "mistral-large-latest",
            Endpoint = new Uri("https://api.mistral.ai/v1"),
            BillingUrl = "https://console.mistral.ai"
        },
        new AiProviderInfo
        {
            Name = "TogetherAi",
            DisplayName = "Together AI",
            DefaultModel = "meta-llama/Llama-3.3-70B-Instruct-Turbo",
            Endpoint = new Uri("https://api.together.xyz/v1"),
            BillingUrl = "https://api.together.ai"
        },
        new AiProviderInfo
        {
            Name = "FireworksAi",
            DisplayName = "Fireworks AI",
            DefaultModel = "accounts/fireworks/models/llama-v3p3-70b-instruct",
            Endpoint = new Uri("https://api.fireworks.ai/inference/v1"),
            BillingUrl = "https://fireworks.ai"
        },
        new AiProviderInfo
        {
            Name = "Cerebras",
            DisplayName = "Cerebras",
            DefaultModel = "gpt-oss-120b",
            Endpoint = new Uri("https://api.cerebras.ai/v1"),
            BillingUrl = "https://cloud.cerebras.ai"
        },
        new AiProviderInfo
        {
            Name = "Ollama",
            DisplayName = "Ollama (local)",
            DefaultModel = "qwen3:14b",
            Endpoint = new Uri("http://localhost:11434"),
            BillingUrl = null,
            WireFormat = AiProviderWireFormat.Ollama,
            RequiresApiKey = false
        }
    };

    /// <summary>Resolves a provider name (case-insensitive) to its catalog entry; unknown names fall back to the first entry, OpenAI.</summary>
    public static AiProviderInfo Resolve(string name)
        => All.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)) ?? All[0];
}
