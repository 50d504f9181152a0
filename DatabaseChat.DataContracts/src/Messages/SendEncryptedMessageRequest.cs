using DatabaseChat.DataContracts.Models.Security;

namespace DatabaseChat.DataContracts.Models.Messages;

/// <summary>
/// Body of POST /api/messages: one envelope to decrypt.
/// </summary>
public sealed class SendEncryptedMessageRequest
{
    public EncryptedMessageEnvelope Message { get; set; } = null!;
}
