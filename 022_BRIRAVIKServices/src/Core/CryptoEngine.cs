using System;
using System.Security.Cryptography;
using System.Text;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Protects the licence counts that DbLicenseService stores, with the machine's own data
    /// protection: no key is kept here. Text that this machine did not protect does not decrypt;
    /// Decrypt then gives null, which the licence service reads as no licence.
    /// </summary>
    public static class CryptoEngine
    {
        public static string Encrypt(string text)
        {
            return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text), null, DataProtectionScope.LocalMachine));
        }

        public static string Decrypt(string text)
        {
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(text), null, DataProtectionScope.LocalMachine));
            }
            catch (Exception ex) when (ex is CryptographicException || ex is FormatException || ex is ArgumentNullException)
            {
                return null;
            }
        }
    }
}
