/*
 * Wraps ASP.NET Core data protection with one fixed purpose string, so text can only be
 * unprotected by a protector with the same purpose and key ring.
 */
using Microsoft.AspNetCore.DataProtection;

namespace Host.DatabaseChat.Components.Services
{
    public class DataProtectionService
    {
        private readonly IDataProtector _protector;

        public DataProtectionService(IDataProtectionProvider provider)
        {
            _protector = provider.CreateProtector("TORDAZA.DatabaseChat.LocalStorageStorage");
        }

        public string Encrypt(string plainText) => _protector.Protect(plainText);
        /// <summary>
        /// Unprotect throws when the text is tampered with or was protected under another purpose
        /// or key ring.
        /// </summary>
        public string Decrypt(string cipherText) => _protector.Unprotect(cipherText);
    }
}
