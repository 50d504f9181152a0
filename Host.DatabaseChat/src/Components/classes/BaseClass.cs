/*
 * Shared base for the app's Blazor components. It holds the injected services and the state that
 * several pages read, and it moves the user's settings between browser local storage and the
 * server gateway, decrypting what the gateway returns and encrypting what is sent back.
 * GetUserData is the main entry point: it gets the stored JSON from GetDataForTheUser, which can
 * fall back to ReloadSettings and GetUserDataFromApiAsync, then splits the KeyValues JSON into
 * KeyValuesModel and runs the trial check. SetUserData is the reverse path, folding KeyValuesModel
 * back into SettingsModel before saving locally and then remotely. The trial check reads a start
 * date from a file under the application-data folder, and the label loaders fill _connectionLabels
 * and _masterConnectionLabels and cache usable results in local storage.
 */
using Microsoft.AspNetCore.Components;
using DatabaseChat.DataContracts.Models.Security;

namespace Host.DatabaseChat.Components.classes;

/// <summary>
/// Represents the base class for all Blazor components in the application. 
/// This class should encapsulate common properties, methods, or logic that will be shared across multiple components, 
/// promoting code reuse and consistency throughout the UI layer.
/// </summary>
public class BaseClass: ComponentBase
{
    #region Trial

    /// <summary>
    /// Length of the trial in days; IsTrialValid and DaysRemaining both add it to _startDate.
    /// </summary>
    protected readonly int _trialDays = 30;
    /// <summary>
    /// File name that GetStartDate joins onto a DatabaseChat folder under the application-data
    /// path.
    /// </summary>
    protected readonly string _trialFile = "trial.dat";
    /// <summary>
    /// Licence currently in effect. GetUserData overwrites it with the licence parsed from the
    /// stored KeyValues, and the trial logic runs only while it still equals _theTempLicense.
    /// </summary>
    protected string _tempLicense { get; set; } = "00000001-0001-0001-0001-000000000001";
    protected const string _theTempLicense = "00000001-0001-0001-0001-000000000001";
    protected int _daysToExpire;
    /// <summary>
    /// Replaced by the date read from the trial file each time IsTrialValid gets past its licence
    /// check.
    /// </summary>
    protected DateTime _startDate = DateTime.Now;

    #endregion
    
    #region Navigation
    
    [Inject]
    protected global::DatabaseChat.Domain.DataContracts.ServerInfoOptions ServerInfo { get; set; } = default!;
    [Inject]
    protected NavigationManager NavManager { get; set; } = default!;
    
    #endregion
    
    #region Services

    [Inject]
    protected IHttpClientFactory _httpClientFactory { get; set; } = default!;
    [Inject]
    protected global::DatabaseChat.Shared.IDatabaseChatGateway _databaseChatGateway { get; set; } = default!;
    [Inject]
    protected global::DatabaseChat.Security.IMessageEncryptionService _encryptionService { get; set; } = default!;
    
    [Inject] 
    protected IJSRuntime _jsRuntime { get; set; } = default!;
    
    [Inject]
    protected LocalStorageService _localStorage { get; set; } = default!;

    [Inject]
    protected global::DatabaseChat.Shared.Registration.IDatabaseChatRegistrationService RegistrationService { get; set; } = default!;

    [Inject]
    protected global::DatabaseChat.Shared.Service.IProductFeedService ProductFeedService { get; set; } = default!;
    protected  KeyValues _keyValues { get; set; } = new();

    #endregion

    #region Models

    /// <summary>
    /// User settings shared by the load and save paths; GetUserData, ReloadSettings and SetUserData
    /// all read or replace it.
    /// </summary>
    protected Settings SettingsModel { get; set; } = new();
    /// <summary>
    /// Licence, active AI provider and credentials split out of SettingsModel.KeyValues;
    /// SetUserData serialises this model back into that string before saving.
    /// </summary>
    protected KeyValues KeyValuesModel { get; set; } = new();
    /// <summary>
    /// Filled by LoadConnectionLabelAsync, or from the cached aliasList by GetAliasListAsync while
    /// it is still empty; GetInitialMessage treats a non-empty list as meaning profiles exist.
    /// </summary>
    protected List<ConnectionLabel> _connectionLabels = new List<ConnectionLabel>();
    protected List<ConnectionLabel> _masterConnectionLabels = new List<ConnectionLabel>();


    #endregion
    
    #region Properties
    /// <summary>
    /// Set by GetUserData only while the trial licence is in use and the trial is still valid.
    /// </summary>
    protected string? _initialTrialMessage { get; set; }
    protected string _initialStartup { get; set; } = string.Empty;
    protected bool _isTrialEnabled { get; set; }

    /// <summary>
    /// These read ServerInfo on every access and give an empty string where the option is null.
    /// </summary>
    protected string _environment => ServerInfo.EnvironmentName ?? string.Empty;
    protected string _Version => ServerInfo.Version ?? string.Empty;
    protected string _ChatURL => ServerInfo.ChatUrl ?? string.Empty;

    #endregion
    
    #region Properties

    protected string? _databaseVersion { get; set; }
    protected string? _status { get; set; }

    #endregion

    #region QuestionList

    protected List<QuestionModel> QuestionsList= new List<QuestionModel>();

    #endregion

    protected override async Task OnInitializedAsync()
    {
        await base.OnInitializedAsync();
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        _ = firstRender;
        await base.OnAfterRenderAsync(firstRender);
    }

    /// <summary>
    /// Returns null when the gateway reports failure, sends no data, or any step throws, including
    /// decryption and JSON parsing. The lookup's UserName is copied into FirstName.
    /// </summary>
    public async Task<Settings?> GetUserDataFromApiAsync(string email)
    {
        try
        {
            var signInResult = await _databaseChatGateway.GetUserData(email);

            if (!signInResult.Success || signInResult.Data == null)
            {
                return null;
            }

            var rawPayload = await _encryptionService.DecryptAsync(signInResult.Data);

            // A payload that deserialises to null becomes an empty lookup DTO, so the caller still
            // gets a Settings whose fields hold that DTO's defaults.
            var signInPayload = JsonSerializer.Deserialize<AspNetUserLookupDto>(rawPayload)
                                ?? new AspNetUserLookupDto();

            // 👉 Return Settings object directly
            return new Settings
            {
                Email = signInPayload.Email,
                FirstName = signInPayload.UserName,
                ConnectionString = signInPayload.ConnectionString,
                PhoneNumber = signInPayload.PhoneNumber,
                Alias = signInPayload.Alias,
                KeyValues = signInPayload.KeyValues,
                DatabaseConnectionProfileId = signInPayload.DatabaseConnectionProfileId,
                RegistrationNotificationSent = signInPayload.RegistrationNotificationSent,
                RegistrationNotificationSentUtc = signInPayload.RegistrationNotificationSentUtc
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Server labels are loaded first, so _initialStartup reflects the server's answer; if that
    /// load fails silently, any labels already in _connectionLabels still count.
    /// </summary>
    protected async Task GetInitialMessage()
    {
        await LoadConnectionLabelAsync();
        if (_connectionLabels!= null && _connectionLabels.Count > 0)
        {
            _initialStartup = string.Empty;   
            return;
        }        
        _initialStartup = "Welcome to DatabaseChat! It looks like you haven't set up any connection profiles yet. Please see '📚 Documents ➔ Settings!";
    }

    /// <summary>
    /// Returns false both for a non-trial licence, where it also clears _isTrialEnabled, and for an
    /// expired trial. It never sets _isTrialEnabled to true.
    /// </summary>
    protected async Task<bool> IsTrialValid()
    {
        // If the license is valid, no trial check needed
        if (_theTempLicense != _tempLicense) {
            _isTrialEnabled = false;
            return false;
        }

        // An absent or unparsable trial file makes GetStartDate throw, and the exception leaves
        // this method.
        _startDate = GetStartDate();
        // Example: a start date 10 days ago gives an expiry 20 days ahead, so the check passes; a
        // start date 31 days ago fails. _daysToExpire is refreshed either way.
        var valid =  DateTime.UtcNow <= _startDate.AddDays(_trialDays);
         _daysToExpire = DaysRemaining();
         return valid;
    }
    
    /// <summary>
    /// Rounds partial days up and floors the result at zero: 19.2 days left gives 20, and an expiry
    /// already passed gives 0.
    /// </summary>
    private int DaysRemaining()
    {
        var expire = _startDate.AddDays(_trialDays);
        var remaining = expire - DateTime.UtcNow;
        return Math.Max(0, (int)Math.Ceiling(remaining.TotalDays));
    }
    
    /// <summary>
    /// The file must hold a date string that DateTime.Parse accepts; RoundtripKind keeps a trailing
    /// Z or offset so the value keeps its UTC or local kind.
    /// </summary>
    private DateTime GetStartDate()
    {
        var folder = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DatabaseChat");

        var file = System.IO.Path.Combine(folder, _trialFile);
        
        return DateTime.Parse(File.ReadAllText(file),null, System.Globalization.DateTimeStyles.RoundtripKind);
    }

    /// <summary>
    /// Builds SettingsModel and KeyValuesModel for the page and may navigate to the setup page.
    /// With nothing stored, the API is asked for the email "null", the result is written back to
    /// local storage and the browser is sent to setup. Stored JSON with an empty Email is likewise
    /// refilled from the API, and a FirstName that is still null at the end also leads to setup.
    /// </summary>
    protected async Task GetUserData()
    {
        // Load settings from LocalStorage
        var theData = await GetDataForTheUser();

        // Check if the stored data is like if any of it NULL
        if (theData == null || theData.ToLower() == "null" || string.IsNullOrEmpty(theData))
        {
            // Create a new empty instance if null
            SettingsModel = await GetUserDataFromApiAsync("null") ?? new Settings();
            // Seeds the temporary licence; if the settings carry KeyValues, the block further down
            // replaces this model.
            KeyValuesModel = new KeyValues{License = _theTempLicense, UserId =""};
            NavManager.NavigateTo("/configuration/setup/true");
            var data = JsonSerializer.Serialize(SettingsModel);
            await _localStorage.SetLocalAsync("user", data);
        }
        else
        {
            if (string.IsNullOrEmpty(theData) == false)
            {
                SettingsModel = System.Text.Json.JsonSerializer.Deserialize<Settings>(theData) ?? new Settings();
                if (SettingsModel.Email == string.Empty)
                {
                    SettingsModel = await GetUserDataFromApiAsync("null") ?? new Settings();
                }
            }
        }

        // Ensure the FirstName does not end with a space
        if (SettingsModel is not null)
        {
            // Removes only one trailing space: "Ann  " becomes "Ann ".
            SettingsModel.FirstName = SettingsModel.FirstName?.EndsWith(" ") == true
                ? SettingsModel.FirstName.Substring(0, SettingsModel.FirstName.Length - 1)
                : SettingsModel.FirstName;
        }
 
        if (!string.IsNullOrWhiteSpace(SettingsModel.KeyValues))
        {
            // Adapt the KeyValues JSON (V1 flat / V2 per-provider) into the shared model.
            var settings = global::DatabaseChat.Shared.AiProviderKeyStore.Parse(SettingsModel.KeyValues, _theTempLicense, "OpenAI");
            // ProviderCredentials is built as a new dictionary from the parsed credentials; UserId
            // is always blank here.
            KeyValuesModel = new KeyValues
            {
                License = settings.License,
                UserId = "",
                ActiveProvider = settings.ActiveProvider,
                ProviderCredentials = settings.Credentials.ToDictionary(kv => kv.Key, kv => kv.Value)
            };
            // Copying the parsed licence is what lets the later comparison with _theTempLicense
            // decide whether trial messages apply.
            _tempLicense = KeyValuesModel.License;

            // When the license is the temp/trial license, refresh the trial start date and remaining days.
            await IsTrialValid();
        }
        else
        {
            // Create a new empty instance if null
            KeyValuesModel = new KeyValues();
        }
        
        if (SettingsModel == null || SettingsModel.FirstName == null)
        {
            NavManager.NavigateTo("/configuration/setup/true");
        }
        else
        {
            // The call below rereads the trial file; an expired trial returns false and leaves
            // _initialTrialMessage as it was.
            if (_tempLicense == _theTempLicense)
            {
                if (await IsTrialValid())
                {
                    _daysToExpire = DaysRemaining();
                    // Because DaysRemaining rounds up, any time still left counts as at least one
                    // day.
                    if (_daysToExpire <= 0)
                    {
                        _initialTrialMessage = "Welcome to DatabaseChat! Your subscribed has expired, Please email us for your License key!";
                    }
                    else
                    {
                        _initialTrialMessage = $"Welcome to DatabaseChat! It looks like you haven't subscribed yet. Your subscription will expire in {_daysToExpire} days.";
                    }
                }
            }
        }
    }

    /// <summary>
    /// Folds KeyValuesModel into SettingsModel.KeyValues, defaulting the provider to OpenAI and the
    /// credentials to an empty dictionary when the model is null. Local storage is written before
    /// the server call, so the local copy is kept even when the server save fails. The outcome,
    /// whether success, failure or the exception message, goes into _status.
    /// </summary>
    protected async Task SetUserData()
    {
        SettingsModel.KeyValues = global::DatabaseChat.Shared.AiProviderKeyStore.Serialize(
            new global::DatabaseChat.Shared.AiProviderSettings(
                KeyValuesModel?.License,
                KeyValuesModel?.ActiveProvider ?? "OpenAI",
                KeyValuesModel?.ProviderCredentials ?? new Dictionary<string, global::DatabaseChat.Shared.AiProviderCredential>()));

        var data = JsonSerializer.Serialize(SettingsModel);
        await _localStorage.SetLocalAsync("user", data).ConfigureAwait(false);

        try
        {
            // Encrypts the SettingsModel just updated; if encryption fails, an envelope with key
            // id "error" is returned and still passed to SaveUserData.
            var envelope = await EncryptPlainText();
            var saveResult = await _databaseChatGateway.SaveUserData(envelope);
            _status = (saveResult.Success && saveResult.Data != null)
                ? "User data saved successfully."
                : "Failed to save user data.";
        }
        catch (Exception ex)
        {
            _status = $"User data save failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Reads the user data from local storage and reloads it from the server API
    /// when it is missing or registration has not been completed.
    /// </summary>    
    protected async Task<string?> GetDataForTheUser()
    {
        // Load settings from LocalStorage
        try
        {
            var data = await _localStorage.GetLocalAsync("user");
            //When First time load or refresh
            //Reload Setting from API
            if (data == null
                || data.ToLower() == "null"
                || string.IsNullOrEmpty(data)
                || data.Contains(@"""RegistrationNotificationSent"":false"))
            {
                // ReloadSettings replaces SettingsModel from the API and overwrites the stored
                // "user" entry. The RegistrationNotificationSent test above is a literal text
                // match, so it depends on the compact formatting that JsonSerializer.Serialize
                // writes.
                await ReloadSettings();
                // A visitor the server doesn't know keeps the empty value, so the caller's
                // new-visitor path (setup page, temporary licence) still runs.
                if (SettingsModel.FirstName != null) data = JsonSerializer.Serialize(SettingsModel);
            }

            // Otherwise the stored text is returned unchanged; a null or "null" value comes back
            // as it was when the server gave no FirstName.
            return data;
        }
        catch
        {
            //Reload Setting from API
            await ReloadSettings();
            // After any failure, the value that ReloadSettings just wrote is returned.
            return await _localStorage.GetLocalAsync("user");
        }
    }

    /// <summary>
    /// Looks the user up by the email already in SettingsModel, or by an empty string if there is
    /// none; a failed lookup leaves a fresh Settings, which is still serialised into the "user"
    /// entry.
    /// </summary>
    protected async Task ReloadSettings()
    {
        var settingsModel = await GetUserDataFromApiAsync(SettingsModel?.Email ?? string.Empty);

        SettingsModel = settingsModel ?? new Settings();
        var data = JsonSerializer.Serialize(SettingsModel);
        await _localStorage.SetLocalAsync("user", data);
        await Task.CompletedTask;
    }
    
    /// <summary>
    /// Encryption failures are not thrown: the returned envelope has key id "error" and the
    /// exception message in the ciphertext slot, so callers must test KeyId.
    /// </summary>
    protected async Task<EncryptedMessageEnvelope> EncryptPlainText(string messageText, string mode, string server = "sqlserver", string originalQuestion = "")
    {
        try
        {
            var encrypted = await _encryptionService.EncryptAsync(messageText, originalQuestion, mode, server);
            return new EncryptedMessageEnvelope(encrypted.KeyId, encrypted.NonceBase64, encrypted.TagBase64, encrypted.CiphertextBase64);
        }
        catch (Exception ex)
        {
            return new EncryptedMessageEnvelope("error", string.Empty, string.Empty, $"Encryption failed: {ex.Message}");
        }
    }
    
    /// <summary>
    /// Follows the same error convention as the overload above, but encrypts the whole serialised
    /// SettingsModel through the settings-specific service call.
    /// </summary>
    protected async Task<EncryptedMessageEnvelope> EncryptPlainText()
    {
        var theString  = JsonSerializer.Serialize(SettingsModel);

        try
        {
            var encrypted = await _encryptionService.EncryptSettingsAsync(theString);
            return new EncryptedMessageEnvelope(encrypted.KeyId, encrypted.NonceBase64, encrypted.TagBase64, encrypted.CiphertextBase64);
        }
        catch (Exception ex)
        {
            return new EncryptedMessageEnvelope("error", string.Empty, string.Empty, $"Encryption failed: {ex.Message}");
        }
    }

    /// <summary>
    /// A failure comes back as ordinary text starting with "Decryption failed:", so by its type it
    /// looks the same as decrypted content.
    /// </summary>
    protected async Task<string> DecryptEnvelope(EncryptedMessageEnvelope envelope)
    {
        try
        {
            var plain = await _encryptionService.DecryptAsync(envelope);
            return plain;
        }
        catch (Exception ex)
        {
            return $"Decryption failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Does nothing when labels are already loaded or the cache entry is blank; otherwise it
    /// replaces _connectionLabels with the cached aliasList, which may deserialise to null.
    /// </summary>
    protected async Task GetAliasListAsync()
    {
        if (_connectionLabels != null && _connectionLabels.Any())
        {
            return;
        }
        
        var theAliasList = await _localStorage.GetLocalAsync("aliasList");
#pragma warning disable CS0472
        if (string.IsNullOrWhiteSpace(theAliasList))
#pragma warning restore CS0472
        {
            return;
        }

        _connectionLabels = JsonSerializer.Deserialize<List<ConnectionLabel>>(theAliasList) ;
    }

    /// <summary>
    /// Connection labels from the server API using encryption
    /// </summary>
    public async Task LoadConnectionLabelAsync()
    {
        try
        {
            var envelope = await _databaseChatGateway.GetConnectionLabel();
            if (!envelope.Success || envelope.Data == null)
            {
                return;
            }

            var theValue =  await _encryptionService.DecryptAsync(envelope.Data);
            // _connectionLabels is replaced before the checks below, so an empty list, or one
            // whose first Alias is blank, is kept in memory but not cached. Any exception is
            // swallowed and leaves the field in whatever state it had reached.
            _connectionLabels = System.Text.Json.JsonSerializer.Deserialize<List<ConnectionLabel>>(theValue);
                    
            if (_connectionLabels == null || _connectionLabels.Count == 0 || string.IsNullOrWhiteSpace(_connectionLabels[0].Alias))
            {
             return;
            }
                
            // Caches the decrypted JSON text, which GetAliasListAsync reads back under the same
            // key.
            await _localStorage.SetLocalAsync("aliasList", theValue);
        }
        catch
        {
        }
    }
    
    /// <summary>
    /// Returns null when the gateway fails, sends nothing, the decrypted text is blank, or any step
    /// throws.
    /// </summary>
    public async Task<List<TableSynonym>?> LoadTableSynonymAsync()
    {
        List<TableSynonym>? tableSynonym = null;
        try
        {
            var envelope = await _databaseChatGateway.GetTableSynonym();
            if (!envelope.Success || envelope.Data == null)
            {
                return null;
            }

            var rawPayload = await _encryptionService.DecryptAsync(envelope.Data);
            if (string.IsNullOrWhiteSpace(rawPayload))
            {
                return null;
            }

            tableSynonym = System.Text.Json.JsonSerializer.Deserialize<List<TableSynonym>>(rawPayload);
        }
        catch
        {
        }

        return tableSynonym;
    }
    
    /// <summary>
    /// Works like LoadConnectionLabelAsync for the master list and caches under masterList; a blank
    /// payload leaves _masterConnectionLabels unchanged.
    /// </summary>
    public async Task LoadConnectionLabelMasterAsync()
    {
        try
        {
            var envelope = await _databaseChatGateway.GetConnectionLabelMaster();
            if (!envelope.Success || envelope.Data == null)
            {
                return;
            }

            var rawPayload = await _encryptionService.DecryptAsync(envelope.Data);
            if (string.IsNullOrWhiteSpace(rawPayload))
            {
                return;
            }

            _masterConnectionLabels = System.Text.Json.JsonSerializer.Deserialize<List<ConnectionLabel>>(rawPayload);

            if (_masterConnectionLabels == null || _masterConnectionLabels.Count == 0 || string.IsNullOrWhiteSpace(_masterConnectionLabels[0].Alias))
            {
                return;
            }

            await _localStorage.SetLocalAsync("masterList", rawPayload);
        }
        catch
        {
        }
    }

}
