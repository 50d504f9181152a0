/*
 * Declares the asynchronous calls for chat questions, user data, connection strings, history,
 * telemetry and table metadata. Each call returns a ServiceResult carrying Success, ErrorMessage
 * and Data, as TablesAndColumnsHelper reads them. Eighteen of the twenty-three calls send or
 * return an EncryptedMessageEnvelope; the other five use plain strings, ints or bools.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Shared.Model;

namespace DatabaseChat.Shared
{
    public interface IDatabaseChatGateway
    {
        /// <summary>
        /// Envelope results are nullable, so a call may succeed with no Data;
        /// TablesAndColumnsHelper checks Data for null separately from Success.
        /// </summary>
        Task<ServiceResult<EncryptedMessageEnvelope?>> Ask(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<WizardMasterAndProfileId?>> GetWizardIds(string aliasName);
        Task<ServiceResult<string>> SaveUserData(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<string>> SaveConnectionString(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<string>> DeleteConnectionString(string id);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetUserData(string email);
        Task<ServiceResult<string>> GetDatabaseVersion();
        /// <summary>
        /// GetIsSelected and SetIsSelected key rows by an int Id and exchange unencrypted values.
        /// </summary>
        Task<ServiceResult<string>> GetIsSelected(int Id);
        Task<ServiceResult<string>> SetIsSelected(int Id, bool isSelected);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetUserHistory(string email);
        /// <summary>
        /// The email and question go as plain strings, though the reply comes back as an envelope.
        /// </summary>
        Task<ServiceResult<EncryptedMessageEnvelope?>> DeleteUserHistory(string email, string question);
        Task<ServiceResult<EncryptedMessageEnvelope?>> SaveUserHistory(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<string>> SaveAgentTelemetry(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetTableSynonym();
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetSelectedTablesAsync();
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetTableColumnsAsync(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetConnectionLabel();
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetConnectionLabelMaster();
        Task<ServiceResult<EncryptedMessageEnvelope?>> AddTableAndColumns(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetTableAndColumns(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<string>> SetConnectionLabel(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetQuestionData(EncryptedMessageEnvelope envelope);
        Task<ServiceResult<EncryptedMessageEnvelope?>> GetDistinctTables(bool name);
    }
}
