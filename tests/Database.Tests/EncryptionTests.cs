/*
 * Tests MessageEncryptionService over a memory-cached EF key store on a migrated test database.
 * NewScope builds a fresh EF context on each call but shares one MemoryCache, much as the host
 * does per request. Decrypting in a second scope therefore shows that an envelope's key id is
 * enough to find its key again.
 */
using System.Security.Cryptography;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Security;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace Database.Tests;

public sealed class EncryptionTests : IDisposable
{
    private readonly TestDatabase _db = new();
    /// <summary>
    /// Shared across every scope, as a host-wide cache would be.
    /// </summary>
    private readonly MemoryCache _cache = new(new MemoryCacheOptions());

    public EncryptionTests()
    {
        // Migrated when each test's instance is built, so the key tables exist before any store is
        // used.
        using var context = _db.NewContext();
        context.Database.Migrate();
    }

    public void Dispose()
    {
        _cache.Dispose();
        _db.Dispose();
    }

    // As the host wires it: the cached store over the EF store, one context per scope.
    private (MessageEncryptionService Service, IEncryptionKeyStore Store) NewScope()
    {
        var store = new MemoryCachedEncryptionKeyStore(new EfEncryptionKeyStore(_db.NewContext()), _cache);
        return (new MessageEncryptionService(store), store);
    }

    [Fact]
    public async Task Envelope_round_trip_keeps_the_layout_the_handlers_split()
    {
        var (service, store) = NewScope();
        // Creates the active key that EncryptAsync then uses.
        await store.RotateKeyAsync();

        var reply = await service.EncryptAsync("{\"rows\":1}");
        // The parts come back as message||question||server||mode, so "Auto" and "sqlserver" trade
        // places relative to the arguments.
        var ask = await service.EncryptAsync("select 1", "question", "Auto", "sqlserver");

        Assert.Equal("{\"rows\":1}", await NewScope().Service.DecryptAsync(reply));
        Assert.Equal("select 1||question||sqlserver||Auto", await NewScope().Service.DecryptAsync(ask));
    }

    [Fact]
    public async Task Unknown_key_id_fails()
    {
        var (service, store) = NewScope();
        await store.RotateKeyAsync();
        var envelope = await service.EncryptSettingsAsync("secret");

        // The copy differs only in KeyId. No key matches it, so decryption throws a
        // CryptographicException or a subtype.
        await Assert.ThrowsAnyAsync<CryptographicException>(
            () => service.DecryptAsync(envelope with { KeyId = "no-such-key" }));
    }

    [Fact]
    public async Task After_rotation_the_cache_serves_the_new_key_and_old_envelopes_still_decrypt()
    {
        var (service, store) = NewScope();
        var firstKey = await store.RotateKeyAsync();
        var before = await service.EncryptSettingsAsync("before");
        Assert.Equal(firstKey, before.KeyId);

        var secondKey = await store.RotateKeyAsync();
        var after = await service.EncryptSettingsAsync("after");

        Assert.NotEqual(firstKey, secondKey);
        Assert.Equal(secondKey, after.KeyId);
        // A new scope may be served from the shared cache.
        Assert.Equal("before", await NewScope().Service.DecryptAsync(before));
        // And from the database itself, as after the cache expires or the host restarts.
        Assert.Equal("before", await new MessageEncryptionService(new EfEncryptionKeyStore(_db.NewContext())).DecryptAsync(before));
        // Both keys stay listed after rotation, which is what lets the old envelope decrypt.
        Assert.Equal(2, (await store.GetKeySummariesAsync()).Count);
    }
}
