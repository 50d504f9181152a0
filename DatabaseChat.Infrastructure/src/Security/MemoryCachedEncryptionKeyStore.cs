/*
 * Decorator around another IEncryptionKeyStore that caches lookups in IMemoryCache, keeping the
 * active key under one fixed entry and each key's bytes under a per-id entry. Reads try the cache
 * first and fill it from the inner store on a miss. Rotation goes to the inner store and then
 * evicts entries, so the new active key is read fresh. Summaries are never cached.
 */
using Microsoft.Extensions.Caching.Memory;

namespace DatabaseChat.Security;

public sealed class MemoryCachedEncryptionKeyStore : IEncryptionKeyStore
{
    private const string ActiveKeyCacheKey = "encryption:active-key";

    private static string GetKeyCacheKey(string keyId) => $"encryption:key:{keyId}";

    private readonly IEncryptionKeyStore _inner;
    private readonly IMemoryCache _cache;

    public MemoryCachedEncryptionKeyStore(
        IEncryptionKeyStore inner,
        IMemoryCache cache)
    {
        _inner = inner;
        _cache = cache;
    }

    public async Task<(string KeyId, byte[] Key)> GetActiveKeyAsync(CancellationToken ct = default)
    {
        if (_cache.TryGetValue(ActiveKeyCacheKey, out (string KeyId, byte[] Key) cached))
        {
            return cached;
        }

        var activeKey = await _inner.GetActiveKeyAsync(ct);

        // The 2-minute absolute limit bounds staleness: an entry read every 30 seconds keeps
        // sliding, yet it still expires 2 minutes after being set.
        _cache.Set(
            ActiveKeyCacheKey,
            activeKey,
            new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2),
                SlidingExpiration = TimeSpan.FromMinutes(1)
            });

        // Also primes the per-id entry, so a later GetKeyByIdAsync for the active key's id skips
        // the inner store.
        _cache.Set(
            GetKeyCacheKey(activeKey.KeyId),
            activeKey.Key,
            new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10),
                SlidingExpiration = TimeSpan.FromMinutes(5)
            });

        return activeKey;
    }

    public async Task<byte[]?> GetKeyByIdAsync(string keyId, CancellationToken ct = default)
    {
        var cacheKey = GetKeyCacheKey(keyId);

        if (_cache.TryGetValue(cacheKey, out byte[]? cached))
        {
            return cached;
        }

        var key = await _inner.GetKeyByIdAsync(keyId, ct);

        // Misses are not cached, so every lookup of an unknown id reaches the inner store.
        if (key is null)
        {
            return null;
        }

        _cache.Set(
            cacheKey,
            key,
            new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10),
                SlidingExpiration = TimeSpan.FromMinutes(5)
            });

        return key;
    }

    public async Task<string> RotateKeyAsync(CancellationToken ct = default)
    {
        var newKeyId = await _inner.RotateKeyAsync(ct);

        // Only this cache instance is cleared; the next active-key read falls through to the inner
        // store.
        _cache.Remove(ActiveKeyCacheKey);
        _cache.Remove(GetKeyCacheKey(newKeyId));

        return newKeyId;
    }

    public Task<IReadOnlyList<EncryptionKeySummary>> GetKeySummariesAsync(CancellationToken ct = default)
        => _inner.GetKeySummariesAsync(ct);
}
