using DatabaseChat.DataContracts.Models;

namespace DatabaseChatAgent.Api.AiProviders;

/// <summary>
/// In-memory registry of the AI providers this host is configured to talk
/// to. Built once at startup from the <c>Agent:Providers</c> configuration
/// section; immutable afterward.
/// <para>
/// Companion to <see cref="DatabaseChat.Infrastructure.Services.SchemaRegistry"/>:
/// the schema registry resolves named database instances to connections,
/// this one resolves named AI providers to chat endpoints. They are
/// deliberately separate axes — the same connection can be paired with any
/// provider for benchmarking, and vice versa.
/// </para>
/// <para>
/// <b>Why an in-memory dictionary?</b> Provider configuration is host
/// infrastructure, static for the lifetime of a process, and small (a
/// handful of entries). Putting it in the database would mean every
/// agent run pays a query to fetch host-level config that never changes
/// at runtime. A dictionary makes resolution O(1) with no I/O.
/// </para>
/// </summary>
public sealed class AiProviderRegistry
{
    private readonly IReadOnlyDictionary<string, AiProviderInfo> _byName;
    private readonly AiProviderInfo _default;

    /// <summary>Builds a registry from the configured provider list.</summary>
    public AiProviderRegistry(IReadOnlyList<AiProviderInfo> providers)
    {
        // Rejecting an empty list here guarantees that _default always exists, so Resolve never
        // has to handle a missing provider.
        if (providers.Count == 0)
        {
            throw new InvalidOperationException("No AI providers are configured under \"Agent:Providers\".");
        }

        // Names match case-insensitively, so "Primary" and "primary" are the same provider. Two
        // entries that differ only in case make ToDictionary throw at startup.
        _byName = providers.ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
        // The default is the first configured provider. Callers that don't
        // ask for a specific one (or who ask for one that doesn't exist)
        // get this.
        _default = providers[0];
    }

    /// <summary>All registered providers.</summary>
    public IReadOnlyCollection<AiProviderInfo> All => _byName.Values.ToList();

    /// <summary>
    /// Resolves a provider by name. Falls back to the default (the first
    /// configured provider) when the name is null, empty, or unknown — so
    /// the wire contract stays permissive: callers can omit a name without
    /// having to know what's configured.
    /// </summary>
    public AiProviderInfo Resolve(string? name)
    {
        // A whitespace-only name counts as omitted. An unknown name is not an error: both fall
        // back silently to the first configured provider.
        if (string.IsNullOrWhiteSpace(name) || !_byName.TryGetValue(name, out var info))
        {
            return _default;
        }
        return info;
    }
}
