/*
 * Sends a one-time registration notice built from the user's settings and then marks the shared
 * Settings object so it is not sent again. SendRegistration acts only when isRegistered is 2: it
 * calls RegisterDatabaseChatAsync, using "sqlserver" when no provider is given, and then picks a
 * status message from the flag. The flag and its UTC timestamp are changed in memory only, and
 * this class does not save them.
 */
using DatabaseChat.Shared.Registration;

namespace Host.DatabaseChat.Components.classes
{
    public class AddRegistration
    {
        private readonly global::DatabaseChat.DataContracts.Models.Settings _settingsModel;
        private readonly IDatabaseChatRegistrationService _registrationService;
        private readonly string _mode;
        private readonly string _version;
        private readonly string _productName;
        public AddRegistration(
            global::DatabaseChat.DataContracts.Models.Settings settingsModel,
            IDatabaseChatRegistrationService RegistrationService,
            string mode = "Standalone",
            string version = "1.0.0",
            string productName = "DatabaseChat")
        {
            _settingsModel = settingsModel;
            _registrationService = RegistrationService;
            _mode = mode;
            _version = version;
            _productName = productName;
        }

        public async Task RegisterDatabaseChatAsync(string databaseType)
        {
            // Once the flag is set, later calls return at once without contacting the registration
            // service.
            if (_settingsModel.RegistrationNotificationSent)
            {
                return;
            }
            // For example "sqlserver" becomes "SQLSERVER"; a null value stays null and becomes an
            // empty DatabaseProvider below.
            databaseType = databaseType?.ToUpperInvariant();

            var request = new DatabaseChatRegistrationRequest
            {
                FirstName = _settingsModel.FirstName?.Trim() ?? string.Empty,
                Email = _settingsModel.Email?.Trim() ?? string.Empty,
                DatabaseProvider = databaseType?.Trim() ?? string.Empty,
                Product = _productName,
                Version = _version,
                Mode = _mode
            };
            // A false result leaves the flag unset, so a later call will try again. Exceptions
            // from RegisterAsync are not caught and propagate.
            if (!await _registrationService.RegisterAsync(request))
            {
                return;
            }

            _settingsModel.RegistrationNotificationSent = true;
            _settingsModel.RegistrationNotificationSentUtc = DateTimeOffset.UtcNow;
        }
        public async Task<string> SendRegistration(int isRegistered, string databaseType)
        {
            // Any other value of isRegistered returns an empty string and skips registration
            // entirely.
            if (isRegistered == 2)
            {
                await RegisterDatabaseChatAsync(databaseType ?? "sqlserver");
                // The message reads the flag after the call, so settings that were already marked
                // as sent still report that the product has been registered.
                return _settingsModel.RegistrationNotificationSent
                    ? $"Settings saved successfully. {_productName} has been registered."
                    : "Settings saved successfully.";
            }
            return string.Empty;
        }
    }
}
