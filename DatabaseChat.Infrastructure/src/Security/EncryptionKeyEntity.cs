/*
 * Persisted record of one encryption key: its id, algorithm, Base64 key material, active flag and
 * UTC lifecycle timestamps.
 */
using System;

namespace DatabaseChat.Security;

public sealed class EncryptionKeyEntity
{
    public string KeyId { get; set; } = default!;
    /// <summary>
    /// Defaults to AES-256-GCM.
    /// </summary>
    public string Algorithm { get; set; } = "AES-256-GCM";
    public string KeyMaterialBase64 { get; set; } = default!;
    public bool IsActive { get; set; }

    public DateTime CreatedUtc { get; set; }
    public DateTime ActivatesUtc { get; set; }
    public DateTime? ExpiresUtc { get; set; }
    public DateTime? RevokedUtc { get; set; }
}
