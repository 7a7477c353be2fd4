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
                bool flag = string.IsNullOrWhiteSpace(canonicalJson);
                if (flag)
                {
                    error = "CanonicalJson is empty.";
                    return false;
                }
                byte[] bytes = Encoding.UTF8.GetBytes(canonicalJson);
                // The signature here is base64url, whereas EmbeddedKeyVerifier expects standard
                // base64.
                byte[] array = JsonSignatureVerifier.Base64UrlToBytes(signature);
                using (ECDsa eCDsa = ECDsa.Create())
                {
                    eCDsa.ImportFromPem(publicKeyPem);
                    // IeeeP1363 means the signature is r and s concatenated as fixed-size fields,
                    // not DER, so a DER-encoded signature fails here.
                    return eCDsa.VerifyData(bytes, array, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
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
            return JsonSignatureVerifier.Base64UrlToBytes(s);
        }
        private static byte[] Base64UrlToBytes(string s)
        {
            bool flag = string.IsNullOrWhiteSpace(s);
            byte[] result;
            if (flag)
            {
                result = Array.Empty<byte>();
            }
            else
            {
                s = s.Trim();
                s = s.Replace('-', '+').Replace('_', '/');
                // Padding restores a length divisible by 4. A 43-character input has remainder 3
                // and gets one '=', and remainder 2 gets two. Remainder 1 receives three '=',
                // which FromBase64String rejects.
                int num = s.Length % 4;
                bool flag2 = num != 0;
                if (flag2)
                {
                    s += new string('=', 4 - num);
                }
                result = Convert.FromBase64String(s);
            }
            return result;
        }
    }
}
