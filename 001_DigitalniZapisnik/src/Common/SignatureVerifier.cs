/*
 * Verifies an ECDSA signature over the UTF-8 bytes of a canonical JSON string, using a PEM public
 * key supplied by the caller. The signature may be in standard or URL-safe base64. Every failure,
 * including bad base64 or an unusable key, is reported as false with the exception message in
 * error and is never thrown.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Reflection;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class SignatureVerifier
    {
        // Verifikacija jednog CanonicalJson-a (za local DB provjeru i sl.)
        public static bool Verify(
            string pem,
            string CanonicalJson,
            string Signature,
            out string error)
        {
            error = "";

            try
            {
                if (string.IsNullOrWhiteSpace(CanonicalJson))
                {
                    error = "CanonicalJson is empty.";
                    return false;
                }

                var dataBytes = Encoding.UTF8.GetBytes(CanonicalJson);
                var sigBytes = DecodeBase64OrUrlSafe(Signature); // base64url -> bytes

                using var ec = ECDsa.Create();
                ec.ImportFromPem(pem); // public key
                // Expects the raw r and s values concatenated as fixed-width fields, not DER; for
                // a P-256 key that is 64 bytes. An empty signature decoded from blank input simply
                // fails verification.
                return ec.VerifyData(
                    dataBytes,
                    sigBytes,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        // Radi i URL-safe base64
        public static byte[] DecodeBase64Url(string Signature) => DecodeBase64OrUrlSafe(Signature);

        private static byte[] DecodeBase64OrUrlSafe(string base64OrUrlSafe)
        {
            if (string.IsNullOrWhiteSpace(base64OrUrlSafe))
                return Array.Empty<byte>();

            var s = base64OrUrlSafe.Trim();

            // Mapping '-' and '_' back to '+' and '/' lets the standard decoder read URL-safe
            // input, while standard input passes through unchanged.
            s = s.Replace('-', '+').Replace('_', '/');

            // Restores stripped padding. For example, a length of 86 gives mod 2, so two '=' are
            // appended to reach 88.
            var mod = s.Length % 4;
            if (mod != 0) s += new string('=', 4 - mod);

            return Convert.FromBase64String(s);
        }
    }
}
