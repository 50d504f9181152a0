using DatabaseChat.DataContracts.Models.Security;

namespace DatabaseChat.Security;

public interface IMessageEncryptionService
{
    /// <summary>
    /// The second text, server type and mode go in alongside the plaintext, as
    /// plaintext||sessionCode||profileKey||mode; with none of them the plaintext goes alone.
    /// </summary>
    Task<EncryptedMessageEnvelope> EncryptAsync(
        string plainText,
        string? sessionCode = null,
        string? mode = null,
        string? profileKey = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Settings take only the plaintext, with no connection context.
    /// </summary>
    Task<EncryptedMessageEnvelope> EncryptSettingsAsync(
        string plaintext,
        CancellationToken ct = default);

    /// <summary>
    /// Decrypts an envelope produced by either encrypt method.
    /// </summary>
    Task<string> DecryptAsync(
        EncryptedMessageEnvelope envelope,
        CancellationToken ct = default);
}
