/*
 * Encrypts text with AES-GCM under the key store's current active key and decrypts an envelope by
 * fetching the key it names. Each encryption draws a fresh 12-byte nonce and produces a 16-byte
 * tag. Key id, nonce, tag and ciphertext go into the envelope, Base64-encoded except the id, and
 * DecryptAsync reads back exactly that layout.
 */
using System.Security.Cryptography;
using System.Text;
using DatabaseChat.DataContracts.Models.Security;

namespace DatabaseChat.Security;

/// <summary>
/// AES-256-GCM with the store's active key; the envelope names the key, so decryption still works
/// after a rotation.
/// </summary>
public sealed class MessageEncryptionService : IMessageEncryptionService
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private readonly IEncryptionKeyStore _keyStore;

    public MessageEncryptionService(IEncryptionKeyStore keyStore)
    {
        _keyStore = keyStore;
    }

    /// <summary>
    /// If any of the three extras is set, the parts are joined with || in the order text, session,
    /// profile, mode, and null parts join as empty. For example, text "a" with only mode "m"
    /// becomes "a||||||m".
    /// </summary>
    public Task<EncryptedMessageEnvelope> EncryptAsync(
        string plainText,
        string? sessionCode = null,
        string? mode = null,
        string? profileKey = null,
        CancellationToken cancellationToken = default)
        => sessionCode is null && mode is null && profileKey is null
            ? EncryptSettingsAsync(plainText, cancellationToken)
            : EncryptSettingsAsync(string.Join("||", plainText, sessionCode, profileKey, mode), cancellationToken);

    public async Task<EncryptedMessageEnvelope> EncryptSettingsAsync(string plaintext, CancellationToken ct = default)
    {
        var (keyId, key) = await _keyStore.GetActiveKeyAsync(ct);

        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var plain = Encoding.UTF8.GetBytes(plaintext);
        // GCM ciphertext is the same length as the UTF-8 plaintext, so this buffer matches it byte
        // for byte.
        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];

        using var aes = new AesGcm(key, TagSize);
        aes.Encrypt(nonce, plain, cipher, tag);

        return new EncryptedMessageEnvelope(
            keyId,
            Convert.ToBase64String(nonce),
            Convert.ToBase64String(tag),
            Convert.ToBase64String(cipher));
    }

    public async Task<string> DecryptAsync(EncryptedMessageEnvelope envelope, CancellationToken ct = default)
    {
        // An envelope naming a key the store does not have fails here, before any Base64 is
        // parsed.
        var key = await _keyStore.GetKeyByIdAsync(envelope.KeyId, ct)
            ?? throw new CryptographicException($"Unknown encryption key '{envelope.KeyId}'.");

        var cipher = Convert.FromBase64String(envelope.CiphertextBase64);
        var plain = new byte[cipher.Length];

        using var aes = new AesGcm(key, TagSize);
        // The tag is verified during decryption; a wrong key, nonce or tag, or altered ciphertext,
        // throws a CryptographicException and no text is returned.
        aes.Decrypt(
            Convert.FromBase64String(envelope.NonceBase64),
            cipher,
            Convert.FromBase64String(envelope.TagBase64),
            plain);

        return Encoding.UTF8.GetString(plain);
    }
}
