/*
 * Verifies an ECDSA signature with SHA-256 against the embedded public key. The signed data can be
 * passed as bytes, or as text that is encoded to UTF-8 first.
 */
using System;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class SignatureValidator
    {
        public static bool VerifyBytes(byte[] Canonical, string Signature)
        {
            // Empty data and blank or non-base64 signatures return false instead of throwing. Only
            // standard base64 is accepted here, unlike in SignatureVerifier.
            if (Canonical == null || Canonical.Length == 0)
                return false;

            if (string.IsNullOrWhiteSpace(Signature))
                return false;

            byte[] sig;
            try
            {
                sig = Convert.FromBase64String(Signature);
            }
            catch
            {
                return false;
            }

            using var ec = ECDsa.Create();
            ec.ImportFromPem(PublicKeyResource.LoadPublicKeyPem());
            return ec.VerifyData(Canonical, sig, HashAlgorithmName.SHA256);
        }
        public static bool VerifyText(string Canonical, string Signature)
        {
            return VerifyBytes(Encoding.UTF8.GetBytes(Canonical), Signature);
        }
    }
}
