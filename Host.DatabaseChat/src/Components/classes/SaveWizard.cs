/*
 * Saves one database connection profile from the connection wizard. HandleSave splits a
 * "||"-delimited argument string into connection values, writes the connection string and profile
 * id onto the shared Settings, and builds a ConnectionGridRow from them. SaveRowAsync checks that
 * row and serializes it as a DatabaseConnectionProfileSummary. It then encrypts the JSON and sends
 * it through the gateway's SetConnectionLabel, reads back the stored profile id, and may send a
 * registration. Finally it loads tables and columns for the merged row. Failures surface as a
 * Status beginning with "error", which HandleSave returns; otherwise it returns "no data".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using DatabaseChat.DataContracts.Models;
using DatabaseChat.DataContracts.Models.Security;
using DatabaseChat.Infrastructure.Classes;
using DatabaseChat.Infrastructure.Data.SqlValidation.Shared;
using DatabaseChat.Security;
using DatabaseChat.Shared;
using DatabaseChat.Shared.Model;
using DatabaseChat.Shared.Registration;

namespace Host.DatabaseChat.Components.classes;
public class SaveWizard
{
    /// <summary>
    /// All fields are set once by the constructor; _settings is the object HandleSave writes into,
    /// so anyone holding the same Settings sees the new connection string and profile id.
    /// </summary>
    private readonly Settings _settings;
    private readonly ConnectionWizardModel _model;
    private readonly List<ConnectionLabel> _masterList;
    private readonly IDatabaseChatGateway _wizardDatabaseChatGateway;
    private readonly IMessageEncryptionService _encryptionService;
    private readonly bool _isEditMode;
    private readonly IDatabaseChatRegistrationService _registrationService;

    public SaveWizard(Settings settings, ConnectionWizardModel model, List<ConnectionLabel> masterList, IDatabaseChatGateway databaseChatGateway, IMessageEncryptionService encryptionService, bool isEditMode,
        IDatabaseChatRegistrationService RegistrationService)
    {
        _settings = settings;
        _model = model;
        _masterList = masterList;
        _wizardDatabaseChatGateway = databaseChatGateway;
        _encryptionService = encryptionService;
        _isEditMode = isEditMode;
        _registrationService = RegistrationService;
    }

    // called from Blazor with one blob of args
    public async Task<string> HandleSave(string args)
    {
        // Null or empty input returns an error string before the model or settings are changed.
        if (string.IsNullOrEmpty(args))
            return "error: no args";

        // Positions are fixed: 0 connection string, 1 profile id, 2 connection id, 4 alias, 5
        // database type; args needs at least six parts and an integer in part 1, or the exception
        // leaves this method because these lines sit outside the try.
        var parts = args.Split("||");

        // The model switches to Edit mode on every call that gets past the empty-input check.
        _model.Mode = WizardMode.Edit;
        if (_settings != null) _settings.ConnectionString = parts[0] ?? string.Empty;
        // This id becomes gridRow.Id, so a 0 here makes SaveRowAsync stop with a missing-Id error.
        if (_settings != null) _settings.DatabaseConnectionProfileId = int.Parse(parts[1] ?? "0");

        var connectionId = parts[2] ?? string.Empty;

        var profileId = parts[3] ?? string.Empty;       // profile id
        var alias = parts[4] ?? string.Empty;          // alias
        var databaseType = parts[5] ?? string.Empty;          // database type

        // update gridRow with everything you received
        var gridRow = new ConnectionGridRow
        {
            Id = _settings?.DatabaseConnectionProfileId ?? 0 ,
            ConnectionString = _settings?.ConnectionString ?? string.Empty,
            IsSelected = true,
            Status = ConnectionTestStatus.Nottested.ToString(),
            AliasName = alias,
            ConnectionId = connectionId,
            IsEdit = true,
            DatabaseType = databaseType
        };

        // A failed save leaves an "error: ..." status on gridRow, which is returned; a save that
        // went through returns "no data".
        try
        {
            await SaveRowAsync(gridRow);
        }
        catch (Exception ex)
        {
            gridRow.Status = "error: " + ex.Message;
        }

        // Example: a successful save leaves Status as the untested value and yields "no data",
        // while "error: Encryption failed." is returned as it stands.
        return gridRow.Status.StartsWith("error") ? gridRow.Status : "no data";
    }

    private async Task<int> SaveRowAsync(ConnectionGridRow row)
    {
        // A blank email returns 0 without setting any error status, so HandleSave reports "no
        // data".
        if (string.IsNullOrWhiteSpace(_settings?.Email)) return 0;
        if (row is null) return 0;
        if (row.Id == 0)
        {
            row.Status = "error: Cannot save. Missing Id.";
            return 0;
        }
        if (string.IsNullOrWhiteSpace(row.ConnectionString))
        {
            row.Status = "error: Cannot save. Missing connection string.";
            return 0;

        }
        // The master list from the constructor must hold at least one label before anything is
        // sent.
        if (_masterList == null || !_masterList.Any())
        {
            row.Status = "error: Cannot save. Missing Master list.";

            return 0;
        }
        try
        {
            var summary = new DatabaseConnectionProfileSummary
            {
                Id = row.Id,
                ConnectionId = row.ConnectionId,
                ConnectionString = row.ConnectionString,
                IsSelected = row.IsSelected,
                UserId = _settings.Email.Trim(),
                AliasName = row.AliasName,
                DatabaseConnectionMasterId = row.Id,
                IsEdit = row.IsEdit,
                DatabaseType = row.DatabaseType ?? "sqlserver"// SQL Server
            };
            string jsonData = JsonSerializer.Serialize(summary);

            // EncryptPlainText does not throw; a failed encryption comes back as an envelope whose
            // KeyId is "error".
            var encryptionResult = await EncryptPlainText(jsonData, "SqlServer");

            if (encryptionResult == null || encryptionResult.KeyId == "error")
            {
                row.Status = "error: Encryption failed.";
                return 0;
            }

            int returnedProfileId = 0;
            ServiceResult<string> resultObject = await _wizardDatabaseChatGateway.SetConnectionLabel(encryptionResult);
            try
            {
                // A gateway failure puts its error message on the row and skips the table and
                // column load.
                if (!resultObject.Success) { row.Status = "error: " + resultObject.ErrorMessage; return 0; }
                if (resultObject.Data == null) return 0;
                // The gateway data is read as "id" or "id||history"; for "42||2", row.Id becomes
                // 42, and because the history value is 2 a registration is sent with the row's
                // database type.
                var sqlServerPid = resultObject.Data.ToString().Split( "||");

                returnedProfileId = Convert.ToInt32(sqlServerPid[0]);
                row.Id = returnedProfileId;

                if (sqlServerPid.Length > 1)
                {
                    int historyValue = Convert.ToInt32(sqlServerPid[1]);
                    if (historyValue == 2)
                    { 
                        AddRegistration registration = new AddRegistration(_settings, _registrationService, "Standalone", "1.0.0", "DatabaseChat");
                        await registration.SendRegistration(historyValue, row.DatabaseType ?? "sqlserver");
                    }
                }
            }
            catch (Exception e)
            {
                // Conversion or registration errors are only logged; the id falls back to 0, but
                // the table and column load below still runs.
                Console.WriteLine("Save Wizard error " + e.Message);
                returnedProfileId = 0;
            }

            var tablesAndColumnsHelper = new TablesAndColumnsHelper(_wizardDatabaseChatGateway, _encryptionService);

            var gridRows = new List<ConnectionGridRow>();

            //
            // Add connection gridrows
            //
            gridRows.Add(row);

            //
            // Merged gridrows is either sqlserver and/or oracle
            //
            var mergedRows = RollupMerged.Merge(gridRows);
            // This is reached only after the gateway returned success with data; every earlier
            // return skips it.
            await tablesAndColumnsHelper.AddTableAndColumns(mergedRows);

            //
            // Return the saved profile id
            //
            return returnedProfileId;
        }
        catch (Exception ex)
        {
            // Any other exception becomes the row status, so HandleSave returns it to the caller.
            row.Status = "error: " + ex.Message;
        }
        return 0;
    }

    /// <summary>
    /// On an exception, returns a marker envelope with KeyId "error" and the message in the
    /// ciphertext slot; SaveRowAsync checks for this marker.
    /// </summary>
    private async Task<EncryptedMessageEnvelope> EncryptPlainText(string messageText, string mode)
    {
        try
        {
            var encryptionResult = await _encryptionService.EncryptAsync(
                plainText: messageText,
                sessionCode: string.Empty,
                mode: mode,
                profileKey: "SqlServer",
                cancellationToken: default);

            return new EncryptedMessageEnvelope(
                    encryptionResult.KeyId,
                    encryptionResult.NonceBase64,
                    encryptionResult.TagBase64,
                    encryptionResult.CiphertextBase64);
        }
        catch (Exception ex)
        {
            return new EncryptedMessageEnvelope("error", string.Empty, string.Empty, "Encryption failed: " + ex.Message);
        }

    }
}
