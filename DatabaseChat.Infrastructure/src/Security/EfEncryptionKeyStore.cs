/*
 * Keeps key material as Base64 text in EncryptionKeys through ApplicationDbContext and returns it
 * as raw bytes. The read methods query without change tracking. RotateKeyAsync is the only method
 * that writes: it marks every active key inactive and adds a fresh 32-byte key in one
 * SaveChangesAsync call. Old keys therefore remain retrievable by id for envelopes that were
 * encrypted with them.
 */
using System.Security.Cryptography;
using DatabaseChat.Infrastructure.Data.SqlServer.EfCore.Context;
using Microsoft.EntityFrameworkCore;

namespace DatabaseChat.Security;

/// <summary>
/// Keeps the keys in security."EncryptionKeys". Rotation adds a new active key and keeps the old
/// ones, so data encrypted with them stays readable.
/// </summary>
public sealed class EfEncryptionKeyStore : IEncryptionKeyStore
{
    private readonly ApplicationDbContext _db;

    public EfEncryptionKeyStore(ApplicationDbContext db)
    {
        _db = db;
    }

    public async Task<(string KeyId, byte[] Key)> GetActiveKeyAsync(CancellationToken ct = default)
    {
        // Among keys that are active and not revoked, the one with the latest ActivatesUtc wins.
        // If there is none, the method throws instead of returning null.
        var key = await _db.EncryptionKeys.AsNoTracking()
            .Where(static x => x.IsActive && x.RevokedUtc == null)
            .OrderByDescending(static x => x.ActivatesUtc)
            .FirstOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("No active encryption key.");

        return (key.KeyId, Convert.FromBase64String(key.KeyMaterialBase64));
    }

    public async Task<byte[]?> GetKeyByIdAsync(string keyId, CancellationToken ct = default)
    {
        var key = await _db.EncryptionKeys.AsNoTracking().FirstOrDefaultAsync(x => x.KeyId == keyId, ct);
        // Looks up by id regardless of IsActive or RevokedUtc, so keys that have been rotated out
        // can still decrypt. An unknown id returns null.
        return key is null ? null : Convert.FromBase64String(key.KeyMaterialBase64);
    }

    public async Task<string> RotateKeyAsync(CancellationToken ct = default)
    {
        // This query is tracked, so clearing IsActive here is saved in the same SaveChangesAsync
        // call that adds the new key below.
        foreach (var old in await _db.EncryptionKeys.Where(static x => x.IsActive).ToListAsync(ct))
        {
            old.IsActive = false;
        }

        var now = DateTime.UtcNow;
        var key = new EncryptionKeyEntity
        {
            KeyId = Guid.NewGuid().ToString("N"),
            KeyMaterialBase64 = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)),
            IsActive = true,
            CreatedUtc = now,
            ActivatesUtc = now
        };
        _db.EncryptionKeys.Add(key);
        await _db.SaveChangesAsync(ct);
        return key.KeyId;
    }

    public async Task<IReadOnlyList<EncryptionKeySummary>> GetKeySummariesAsync(CancellationToken ct = default)
        => await _db.EncryptionKeys.AsNoTracking()
            .OrderByDescending(static x => x.CreatedUtc)
            .Select(static x => new EncryptionKeySummary(x.KeyId, x.Algorithm, x.IsActive, x.CreatedUtc, x.ActivatesUtc, x.ExpiresUtc, x.RevokedUtc))
            .ToListAsync(ct);
}
