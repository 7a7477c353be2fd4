/*
 * Keeps a PEM public key in a fixed file inside a Cube\Crypto subfolder of the user's local
 * application data folder. The constructor creates that folder, so later reads and writes need
 * not.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Common
{
    [Obfuscation(Exclude = false, ApplyToMembers = true)]
    public sealed class PublicKeyFileStore
    {
        private readonly string _dir;
        private readonly string _keyPath;

        public PublicKeyFileStore()
        {
            _dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Cube",
                "Crypto");

            Directory.CreateDirectory(_dir);

            _keyPath = Path.Combine(_dir, "ecdsa_public.pem");
        }

        public bool TryReadPublicKey(out string pem)
        {
            pem = "";

            if (!File.Exists(_keyPath))
                return false;

            pem = File.ReadAllText(_keyPath, Encoding.UTF8);
            // An existing file that is empty or only whitespace counts as absent, although pem
            // still holds its content.
            return !string.IsNullOrWhiteSpace(pem);
        }

        public void SavePublicKey(string pem)
        {
            // Overwrites any previous key file in full.
            File.WriteAllText(_keyPath, pem, Encoding.UTF8);
        }
    }
}
