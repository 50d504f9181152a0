/*
 * Thin facade over IEncryptionKeyStore that lets callers trigger a rotation or list key summaries;
 * both calls forward directly with the caller's cancellation token.
 */
namespace DatabaseChat.Security;

public sealed class EncryptionKeyRotationService
{
    private readonly IEncryptionKeyStore _keyStore;

    public EncryptionKeyRotationService(IEncryptionKeyStore keyStore)
    {
        _keyStore = keyStore;
    }

    public Task<string> RotateNowAsync(CancellationToken ct = default)
        => _keyStore.RotateKeyAsync(ct);

    public Task<IReadOnlyList<EncryptionKeySummary>> GetKeysAsync(CancellationToken ct = default)
        => _keyStore.GetKeySummariesAsync(ct);
}
