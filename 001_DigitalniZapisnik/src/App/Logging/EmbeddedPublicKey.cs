/*
 * Reads the PEM-encoded ECDSA public key that is embedded as a manifest resource in this assembly,
 * and computes a short fingerprint of it. ReadPem finds the resource by a case-insensitive suffix
 * match, so any namespace prefix on the resource name is accepted. ComputeKeyFingerprint
 * normalises the text before hashing, so the result does not depend on a BOM, the line-ending
 * style or trailing blank lines.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude=false,ApplyToMembers=true)]
    public static class EmbeddedPublicKey
    {
        private const string PublicKeyResourceName = "ecdsa_public.pem";
        public static string ReadPem()
        {
            Assembly assembly = typeof(EmbeddedPublicKey).Assembly;
            // If several resource names end with this suffix, the first one in
            // GetManifestResourceNames order is read.
            string resourceName = assembly.GetManifestResourceNames().FirstOrDefault(name => name.EndsWith(PublicKeyResourceName, StringComparison.OrdinalIgnoreCase));
            if (resourceName == null)
            {
                throw new InvalidOperationException("Embedded resource '" + PublicKeyResourceName + "' nije pronađen. Proveri Build Action=Embedded Resource.");
            }
            using (Stream stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Ne mogu da otvorim stream za resurs '" + resourceName + "'.");
                }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }
        public static string ComputeKeyFingerprint()
        {
            // A leading BOM and surrounding whitespace are stripped, CRLF and lone CR become LF,
            // and the text is made to end with exactly one LF. A PEM saved with Windows line
            // endings and a blank last line therefore hashes the same as its Unix form.
            string pem = ReadPem().TrimStart('\uFEFF').Trim();
            pem = pem.Replace("\r\n", "\n").Replace("\r", "\n");
            pem = pem.TrimEnd('\n') + "\n";
            byte[] pemBytes = Encoding.UTF8.GetBytes(pem);
            byte[] hash = SHA256.HashData(pemBytes);
            // The 32-byte SHA-256 digest becomes 44 base64 characters, one of them '='. Removing
            // that padding and mapping to the URL-safe alphabet gives a 43-character base64url
            // fingerprint.
            return Convert.ToBase64String(hash).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
