/*
 * Checks a signature over raw bytes or UTF-8 text against the public key embedded in the assembly,
 * reading that key again on every call through EmbeddedPublicKey.ReadPem. Empty data, a blank
 * signature or invalid base64 return false early. Errors while reading or importing the embedded
 * key are not caught and reach the caller.
 */
using System;
using System.Security.Cryptography;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude=false,ApplyToMembers=true)]
    public static class EmbeddedKeyVerifier
    {
        public static bool VerifyWithEmbeddedKey(byte[] data, string signatureBase64)
        {
            if (data == null || data.Length == 0)
            {
                return false;
            }
            if (string.IsNullOrWhiteSpace(signatureBase64))
            {
                return false;
            }
            byte[] signature;
            try
            {
                signature = Convert.FromBase64String(signatureBase64);
            }
            catch
            {
                return false;
            }
            using (ECDsa eCDsa = ECDsa.Create())
            {
                eCDsa.ImportFromPem(EmbeddedPublicKey.ReadPem());
                // Relies on the default signature format of ECDsa.VerifyData, which is
                // IEEE P1363, after standard base64 decoding.
                return eCDsa.VerifyData(data, signature, HashAlgorithmName.SHA256);
            }
        }
        public static bool VerifyUtf8WithEmbeddedKey(string text, string signatureBase64)
        {
            // Encoding a null text throws ArgumentNullException before any verification. An empty
            // string gives zero bytes, for which VerifyWithEmbeddedKey returns false.
            return VerifyWithEmbeddedKey(System.Text.Encoding.UTF8.GetBytes(text), signatureBase64);
        }
    }
}
