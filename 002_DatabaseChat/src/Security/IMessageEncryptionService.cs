using DatabaseChat.DataContracts.Models.Security;

namespace DatabaseChat.Security;

public interface IMessageEncryptionService
{
    /// <summary>
    /// Connection string, mode and server type go in alongside the plaintext.
    /// </summary>
    Task<DataContracts.Models.Security.EncryptedMessageEnvelope> EncryptAsync(
        string plaintext,
        string connectionString,
        string mode,
        string serverType,
        CancellationToken ct = default);

    /// <summary>
    /// Settings take only the plaintext, with no connection context.
    /// </summary>
    Task<DataContracts.Models.Security.EncryptedMessageEnvelope> EncryptSettingsAsync(
        string plaintext,
        CancellationToken ct = default);

    /// <summary>
    /// Decrypts an envelope produced by either encrypt method.
    /// </summary>
    Task<string> DecryptAsync(
        DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope envelope,
        CancellationToken ct = default);
}
