/*
 * Reads the public key PEM text compiled into this assembly as a manifest resource and returns it
 * as a UTF-8 string. When the resource is absent or cannot be opened, it throws
 * InvalidOperationException instead of returning empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public static class PublicKeyResource
    {
        private const string ResourceFileName = "ecdsa_public.pem";

        public static string LoadPublicKeyPem()
        {
            var asm = typeof(PublicKeyResource).Assembly;

            // Uzmi prvi embedded resource koji se završava na ecdsa_public.pem
            var resourceName = asm.GetManifestResourceNames()
                .FirstOrDefault(n => n.EndsWith(ResourceFileName, StringComparison.OrdinalIgnoreCase));

            // Because the lookup goes by suffix, the namespace and folder prefix added to resource
            // names at build time need not be known here.
            if (resourceName == null)
                throw new InvalidOperationException(
                    $"Embedded resource '{ResourceFileName}' nije pronađen. Proveri Build Action=Embedded Resource.");

            using var stream = asm.GetManifestResourceStream(resourceName);
            if (stream == null)
                throw new InvalidOperationException(
                    $"Ne mogu da otvorim stream za resurs '{resourceName}'.");

            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
