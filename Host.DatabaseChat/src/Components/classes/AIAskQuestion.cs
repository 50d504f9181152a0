/*
 * Sends a user's question to the chat gateway as an encrypted envelope and returns the decrypted
 * reply. AskInitialQuestionAsync escapes and serializes the question and encrypts it through the
 * string overload of EncryptPlainText. It then passes the envelope to the gateway and decrypts the
 * envelope the gateway returns with the same encryption service. Both EncryptPlainText overloads
 * turn an encryption exception into an envelope whose KeyId is "error" instead of throwing. The
 * Settings overload uses EncryptSettingsAsync and is not called from within this class.
 */
using DatabaseChat.Shared;
using System.Text.Json;

namespace Host.DatabaseChat.Components.classes
{
    public class AIAskQuestion
    {
        private readonly IDatabaseChatGateway _databaseChatGateway;
        private readonly global::DatabaseChat.Security.IMessageEncryptionService _encryptionService;
        public AIAskQuestion(IDatabaseChatGateway databaseChatGateway, global::DatabaseChat.Security.IMessageEncryptionService encryptionService)
        {
            _databaseChatGateway = databaseChatGateway;
            _encryptionService = encryptionService;
        }
        /// <summary>
        /// Returns null when encryption or the gateway call fails or carries no data; callers must
        /// handle null as well as text.
        /// </summary>
        public async Task<string> AskInitialQuestionAsync(global::DatabaseChat.DataContracts.Models.Settings settings, string question)
        {
            var initialAskQuestion = new global::DatabaseChat.DataContracts.Models.AskQuestion
            {
                email = Uri.EscapeDataString(settings.Email ?? string.Empty),
                question = Uri.EscapeDataString(question ?? string.Empty)
            };

            var plainText = JsonSerializer.Serialize(initialAskQuestion);
            // If encryption throws, EncryptPlainText returns an envelope with KeyId "error", and
            // the call ends with null instead of sending it to the gateway.
            var encryptedQuestion = await EncryptPlainText(plainText, "DatabaseAssistant");
            if (encryptedQuestion.KeyId == "error") return null;

            global::DatabaseChat.Shared.Model.ServiceResult<global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope> serviceResult =
                await _databaseChatGateway.GetQuestionData(encryptedQuestion);

            // A gateway failure and a missing payload both give null, the same result as an
            // encryption failure, so the caller cannot tell the three apart.
            if (!serviceResult.Success || serviceResult.Data == null)
            {
                return null;
            }

            // Decryption errors are not caught here and propagate to the caller. Passing
            // CancellationToken.None means this step cannot be cancelled.
            string decrypted = await _encryptionService.DecryptAsync(
                serviceResult.Data,
                CancellationToken.None);

            return decrypted;
        }
        /// <summary>
        /// Serializes the whole Settings object and encrypts it with EncryptSettingsAsync; no mode
        /// or provider is passed, unlike the string overload.
        /// </summary>
        protected async Task<global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope> EncryptPlainText(global::DatabaseChat.DataContracts.Models.Settings settings)
        {
            var plainText = JsonSerializer.Serialize(settings);
            try
            {
                var encrypted =
                await _encryptionService.EncryptSettingsAsync(
                    plainText);

                return new global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope(
                    encrypted.KeyId,
                    encrypted.NonceBase64,
                    encrypted.TagBase64,
                    encrypted.CiphertextBase64);
            }
            catch (Exception ex)
            {
                // On failure the exception message goes in the ciphertext slot, so a caller must
                // check KeyId for "error" before treating that field as ciphertext.
                return new global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope(
                    "error",
                    string.Empty,
                    string.Empty,
                    $"Encryption failed: {ex.Message}");
            }
        }
        /// <summary>
        /// Forwards mode unchanged, with an empty string as the second argument and the fixed value
        /// "SqlServer" as the fourth. Because the catch takes any Exception, a cancellation raised
        /// during encryption also comes back as an "error" envelope.
        /// </summary>
        protected async Task<global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope> EncryptPlainText(string messageText, string mode)
        {
            try
            {
                var encrypted =
                await _encryptionService.EncryptAsync(
                    messageText,
                    string.Empty,
                    mode,
                    "SqlServer");

                return new global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope(
                    encrypted.KeyId,
                    encrypted.NonceBase64,
                    encrypted.TagBase64,
                    encrypted.CiphertextBase64);
            }
            catch (Exception ex)
            {
                return new global::DatabaseChat.DataContracts.Models.Security.EncryptedMessageEnvelope(
                    "error",
                    string.Empty,
                    string.Empty,
                    $"Encryption failed: {ex.Message}");
            }
        }
    }
}
