using System;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Stand-in for the vendor's cipher of the licence counts that DbLicenseService stores; the
    /// cipher isn't in these sources, and no key is kept or made here. It always refuses: no stored
    /// count decrypts (Decrypt gives null, which the licence service reads as no licence), and no
    /// count can be written.
    /// </summary>
    public static class CryptoEngine
    {
        public static string Encrypt(string text)
        {
            throw new NotSupportedException("The licence cipher isn't part of these sources.");
        }

        public static string Decrypt(string text)
        {
            return null;
        }
    }
}
