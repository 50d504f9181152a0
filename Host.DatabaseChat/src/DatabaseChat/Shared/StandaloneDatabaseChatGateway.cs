/*
 * Implements the database-chat gateway by handing every call, with its arguments unchanged, to one
 * SharedLib held since construction. Each member returns SharedLib's task as-is, without awaiting,
 * so results and faults come straight from SharedLib. Most requests and replies are
 * EncryptedMessageEnvelope values; a few calls take plain ids, emails or flags instead. The
 * gateway keeps no state apart from that reference, so call order rules, if any, belong to
 * SharedLib.
 */
using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Shared.Model;

namespace DatabaseChat.Shared;

public class StandaloneDatabaseChatGateway : IDatabaseChatGateway
{
    /// <summary>
    /// The only state here; every member goes through it, and the constructor does not check it for
    /// null, so a null here fails only on the first call.
    /// </summary>
    private readonly SharedLib _sharedLib;

    public StandaloneDatabaseChatGateway(SharedLib sharedLib)
    {
        _sharedLib = sharedLib;
    }

    /// <summary>
    /// Not marked async, so an exception thrown synchronously by SharedLib.Ask reaches the caller
    /// at this call rather than inside the returned task; the same holds for every member below.
    /// </summary>
    public Task<ServiceResult<EncryptedMessageEnvelope>> Ask(
    EncryptedMessageEnvelope envelope)
    {
        return _sharedLib.Ask(envelope);
    }

    public Task<ServiceResult<WizardMasterAndProfileId>> GetWizardIds(string aliasName)
        => _sharedLib.GetWizardIds(aliasName);

    public Task<ServiceResult<string>> SaveUserData(EncryptedMessageEnvelope envelope) => _sharedLib.SaveUserData(envelope);

    public Task<ServiceResult<string>> SaveConnectionString(EncryptedMessageEnvelope envelope) => _sharedLib.SaveConnectionString(envelope);

    public Task<ServiceResult<string>> DeleteConnectionString(string id) => _sharedLib.DeleteConnectionString(id);

    public Task<ServiceResult<string>> GetIsSelected(int Id) => _sharedLib.GetIsSelected(Id);

    public Task<ServiceResult<string>> SetIsSelected(int Id, bool isSelected) => _sharedLib.SetIsSelected(Id, isSelected);

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetUserData(string email)=> _sharedLib.GetUserData(email);

    public Task<ServiceResult<string>> GetDatabaseVersion()=> _sharedLib.GetDatabaseVersion();

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetUserHistory(string email) => _sharedLib.GetUserHistory(email);

    /// <summary>
    /// Email and question are passed in that order, and the reply is an envelope rather than the
    /// string status used by the other delete call.
    /// </summary>
    public Task<ServiceResult<EncryptedMessageEnvelope>> DeleteUserHistory(string email, string question) => _sharedLib.DeleteUserHistory(email,question);

    public Task<ServiceResult<EncryptedMessageEnvelope>>SaveUserHistory(EncryptedMessageEnvelope envelope) => _sharedLib.SaveUserHistory(envelope);
    public Task<ServiceResult<string>> SaveAgentTelemetry(EncryptedMessageEnvelope envelope) => _sharedLib.SaveAgentTelemetry(envelope);

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetTableSynonym()=> _sharedLib.GetTableSynonym();

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetSelectedTablesAsync() => _sharedLib.GetSelectedTablesAsync();

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetTableColumnsAsync(EncryptedMessageEnvelope envelope) => _sharedLib.GetTableColumnsAsync(envelope);

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetConnectionLabel() =>_sharedLib.GetConnectionLabel();
    public Task<ServiceResult<EncryptedMessageEnvelope>> GetConnectionLabelMaster() => _sharedLib.GetConnectionLabelMaster();

    public Task<ServiceResult<EncryptedMessageEnvelope>> AddTableAndColumns(EncryptedMessageEnvelope envelope) => _sharedLib.AddTableAndColumns(envelope);

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetTableAndColumns(EncryptedMessageEnvelope envelope) => _sharedLib.GetTableAndColumns(envelope);

    public Task<ServiceResult<string>> SetConnectionLabel(EncryptedMessageEnvelope envelope) => _sharedLib.SetConnectionLabel(envelope);

    public Task<ServiceResult<EncryptedMessageEnvelope>> GetQuestionData(EncryptedMessageEnvelope envelope) => _sharedLib.GetQuestionData(envelope);

    /// <summary>
    /// The flag goes through untouched; what true or false selects is decided by SharedLib.
    /// </summary>
    public Task<ServiceResult<EncryptedMessageEnvelope>> GetDistinctTables(bool name) => _sharedLib.GetDistinctTables(name);

}
