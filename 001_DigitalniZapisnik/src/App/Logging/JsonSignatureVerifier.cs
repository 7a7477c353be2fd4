/*
 * Verifies an ECDSA signature over the UTF-8 bytes of a canonical JSON string against a public key
 * given as PEM, and decodes base64url text. VerifyCanonicalJson never throws. Any failure,
 * including a bad PEM or malformed base64, returns false with the exception message placed in
 * error.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude=false,ApplyToMembers=true)]
    public static class JsonSignatureVerifier
    {
        public static bool VerifyCanonicalJson(string publicKeyPem, string canonicalJson, string signature, out string error)
        {
            error = "";
            try
            {
                if (string.IsNullOrWhiteSpace(canonicalJson))
                {
                    error = "CanonicalJson is empty.";
                    return false;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(canonicalJson);
                // The signature here is base64url, whereas EmbeddedKeyVerifier expects standard
                // base64.
                byte[] signatureBytes = Base64UrlToBytes(signature);
                using (ECDsa eCDsa = ECDsa.Create())
                {
                    eCDsa.ImportFromPem(publicKeyPem);
                    // IeeeP1363 means the signature is r and s concatenated as fixed-size fields,
                    // not DER, so a DER-encoded signature fails here.
                    return eCDsa.VerifyData(bytes, signatureBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }
        public static byte[] DecodeBase64Url(string s)
        {
            return Base64UrlToBytes(s);
        }
        private static byte[] Base64UrlToBytes(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
            {
                return Array.Empty<byte>();
            }
            s = s.Trim();
            s = s.Replace('-', '+').Replace('_', '/');
            // Padding restores a length divisible by 4. A 43-character input has remainder 3
            // and gets one '=', and remainder 2 gets two. Remainder 1 receives three '=',
            // which FromBase64String rejects.
            int remainder = s.Length % 4;
            if (remainder != 0)
            {
                s += new string('=', 4 - remainder);
            }
            return Convert.FromBase64String(s);
        }
    }
}
