/*
 * Stores strings in the browser's local or session storage through JavaScript functions under a
 * LocalStorage object. Each value is protected with DataProtectionService before it is written and
 * unprotected after it is read. A read returns an empty string when the stored value is null or
 * whitespace, cannot be decrypted, or the interop call fails, and failures are written to the
 * console. Local writes swallow errors in the same way, but session writes and both deletes let
 * exceptions reach the caller.
 */
using Microsoft.JSInterop;
using System.Security.Cryptography;

namespace Host.DatabaseChat.Components.Services
{
    public class LocalStorageService
    {
        private readonly IJSRuntime _js;
        private readonly DataProtectionService _encryptionService;

        public LocalStorageService(IJSRuntime js, DataProtectionService encryptionService)
        {
            _js = js;
            _encryptionService = encryptionService;
        }

        // ==== PERSISTENT STORAGE ====
        public async ValueTask SetLocalAsync(string key, string value)
        {
            try
            {
                // Values are tied to the app's key ring, so data written under another key ring
                // fails to decrypt and reads back as empty.
                var encryptedValue = _encryptionService.Encrypt(value);
                await _js.InvokeVoidAsync("LocalStorage.local.set", key, encryptedValue);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occurred while setting local storage: " + ex.Message);
            }
        }

        public async ValueTask<string> GetLocalAsync(string key)
        {
            string result = string.Empty;
            try
            {
                var encrypted = await _js.InvokeAsync<string>("LocalStorage.local.get", key);
                // A blank stored value is treated as absent and returned as empty without trying
                // to decrypt it.
                if (string.IsNullOrWhiteSpace(encrypted))
                    return string.Empty;

                result = _encryptionService.Decrypt(encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occurred while getting local storage: " + ex.Message);
                return string.Empty;
            }


            return result;
        }

        public ValueTask DeleteLocalAsync(string key)
            => _js.InvokeVoidAsync("LocalStorage.local.delete", key);

        // ==== SESSION STORAGE ====
        public async ValueTask SetSessionAsync(string key, string value)
        {
            // Unlike SetLocalAsync, there is no try/catch here, so encryption or interop failures
            // reach the caller.
            var encrypted = _encryptionService.Encrypt(value);
            await _js.InvokeVoidAsync("LocalStorage.session.set", key, encrypted);
        }

        public async ValueTask<string> GetSessionAsync(string key)
        {
            string result = string.Empty;
            try
            {

                var encrypted = await _js.InvokeAsync<string>("LocalStorage.session.get", key);
                if (string.IsNullOrWhiteSpace(encrypted))
                    return string.Empty;

                result = _encryptionService.Decrypt(encrypted);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error occurred while getting session storage: " + ex.Message);
                return string.Empty;
            }
            return result;
        }

        public ValueTask DeleteSessionAsync(string key)
            => _js.InvokeVoidAsync("LocalStorage.session.delete", key);
    }
}
