namespace DatabaseChat.Security;

/// <summary>
/// What a key listing shows of a stored key: never its material.
/// </summary>
public sealed record EncryptionKeySummary(
    string KeyId,
    string Algorithm,
    bool IsActive,
    DateTime CreatedUtc,
    DateTime ActivatesUtc,
    DateTime? ExpiresUtc,
    DateTime? RevokedUtc);
