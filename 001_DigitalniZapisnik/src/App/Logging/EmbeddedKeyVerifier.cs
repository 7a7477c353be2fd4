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
            bool flag = data == null || data.Length == 0;
            bool result;
            if (flag)
            {
                result = false;
            }
            else
            {
                bool flag2 = string.IsNullOrWhiteSpace(signatureBase64);
                if (flag2)
                {
                    result = false;
                }
                else
                {
                    byte[] array;
                    try
                    {
                        array = Convert.FromBase64String(signatureBase64);
                    }
                    catch
                    {
                        return false;
                    }
                    ECDsa eCDsa = ECDsa.Create();
                    string publicKeyPem;
                    try
                    {
                        publicKeyPem = EmbeddedPublicKey.ReadPem();
                        eCDsa.ImportFromPem(publicKeyPem);
                        // Relies on the default signature format of ECDsa.VerifyData, which is
                        // IEEE P1363, after standard base64 decoding.
                        result = eCDsa.VerifyData(data, array, HashAlgorithmName.SHA256);
                    }
                    finally
                    {
                        if (eCDsa != null)
                        {
                            eCDsa.Dispose();
                        }
                    }
                }
            }
            return result;
        }
        public static bool VerifyUtf8WithEmbeddedKey(string text, string signatureBase64)
        {
            // Encoding a null text throws ArgumentNullException before any verification. An empty
            // string gives zero bytes, for which VerifyWithEmbeddedKey returns false.
            return EmbeddedKeyVerifier.VerifyWithEmbeddedKey(System.Text.Encoding.UTF8.GetBytes(text), signatureBase64);
        }
    }
}
