/*
 * Carries one encrypted message as a key id plus Base64 nonce, tag and ciphertext.
 */
namespace DatabaseChat.DataContracts.Models.Security;

public sealed record EncryptedMessageEnvelope(
    string KeyId,
    string NonceBase64,
    string TagBase64,
    string CiphertextBase64);
