/*
 * Carries table-and-column data to and from the gateway in encrypted form. Each public method
 * serializes its argument to JSON, appends "||", and encrypts the text under mode
 * "DatabaseAssistant" through EncryptPlainText. It then sends the resulting envelope, and any
 * reply Data is decrypted with the same injected service. AddTableAndColumns logs and rethrows
 * every failure, whereas GetTableAndColumns logs and returns null. Instances hold only the gateway
 * and encryption service passed to the constructor.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.BusinessModels;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using System.Text.Json;

namespace Host.DatabaseChat.Components.classes
{
    public class TablesAndColumnsHelper
    {
        private readonly IDatabaseChatGateway _tableAndColumnDatabaseChatGateway;
        private readonly IMessageEncryptionService _encryptionService; public TablesAndColumnsHelper(IDatabaseChatGateway databaseChatGateway, IMessageEncryptionService encryptionService)
        {
            _encryptionService = encryptionService;
            _tableAndColumnDatabaseChatGateway = databaseChatGateway;
        }
        public async Task AddTableAndColumns(List<MergedConnectionGridRow> rows)
        {
            string rowsJSon = JsonSerializer.Serialize(rows);
            // Encryption runs before the try, so its errors skip this method's log line and reach
            // the caller directly.
            EncryptedMessageEnvelope encryptedBody = await EncryptPlainText(rowsJSon + "||", "DatabaseAssistant");
            try
            {
                var response = await _tableAndColumnDatabaseChatGateway.AddTableAndColumns(encryptedBody);
                // A failed call throws, so the caller learns the add did not take effect.
                if (!response.Success) throw new InvalidOperationException(response.ErrorMessage);
                // A successful call with no Data ends the method quietly, with no error.
                if (response.Data == null) return;
                string addTableAndColumns = await _encryptionService.DecryptAsync(response.Data, CancellationToken.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Add Table and Columns error " + ex.Message);
                throw;
            }
        }
        public async Task<List<string>> GetTableAndColumns(TableAndColumns tableAndColumns)
        {
            string tableAndColumnJSon = JsonSerializer.Serialize(tableAndColumns);
            EncryptedMessageEnvelope encryptedBody = await EncryptPlainText(tableAndColumnJSon + "||", "DatabaseAssistant");
            // Only gateway, decryption and JSON errors land in the catch below; an encryption
            // failure above still throws to the caller.
            try
            {
                var response = await _tableAndColumnDatabaseChatGateway.GetTableAndColumns(encryptedBody);
                if (!response.Success || response.Data == null) return null;
                string getTableAndColumns = await _encryptionService.DecryptAsync(response.Data, CancellationToken.None);
                // If the decrypted text is the JSON literal null, Deserialize gives null and the
                // method returns an empty list instead.
                return JsonSerializer.Deserialize<List<string>>(getTableAndColumns) ?? new List<string>();
            }
            catch (Exception ex)
            {
                Console.WriteLine("workspace save error " + ex.Message);
                // An exception is a failure like a failed call: null, not a list of names.
                return null;
            }
        }
        /// <summary>
        /// If encryption fails the exception reaches the caller, so nothing is sent on.
        /// </summary>
        private async Task<EncryptedMessageEnvelope> EncryptPlainText(string messageText, string mode)
        {
            try
            {
                var encryptedBody = await _encryptionService.EncryptAsync(messageText, string.Empty, mode);
                // A new envelope is built from the KeyId, nonce, tag and ciphertext fields of the
                // encryption result.
                return new EncryptedMessageEnvelope(encryptedBody.KeyId, encryptedBody.NonceBase64, encryptedBody.TagBase64, encryptedBody.CiphertextBase64);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Encrypt Plain Text error " + ex.Message);
                throw;
            }
        }
    }
}
