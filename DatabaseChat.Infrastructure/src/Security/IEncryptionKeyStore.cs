/*
 * Declares asynchronous key storage: fetch the active key with its id, look up a key by id (which
 * may return null), rotate keys and list key summaries.
 */
namespace DatabaseChat.Security
{
    public interface IEncryptionKeyStore
    {
        Task<(string KeyId, byte[] Key)> GetActiveKeyAsync(CancellationToken ct = default);

        Task<byte[]?> GetKeyByIdAsync(string keyId, CancellationToken ct = default);

        Task<string> RotateKeyAsync(CancellationToken ct = default);

        Task<IReadOnlyList<EncryptionKeySummary>> GetKeySummariesAsync(CancellationToken ct = default);
    }
}
