/*
 * Keeps one random 32-byte master key next to the database file, wrapped with Windows DPAPI for
 * the current user, and derives 32-byte keys from it for each purpose with HKDF-SHA256. The file
 * holds one version byte followed by the DPAPI blob. CreateKey must run once before any
 * derivation. After that, each call to DeriveLocalDbKey or DeriveSealKey unwraps the file again
 * through ReadMasterKey and expands it under its own label. GetKeyState tells a missing key apart
 * from one that cannot be unwrapped. RetireKeyFile moves such a file aside so that a new one can
 * be created.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DigitalniZapisnik.App.Data;
using DigitalniZapisnik.App.Security;

namespace App.Logging
{
    [System.Reflection.Obfuscation(Exclude=false,ApplyToMembers=true)]
    public static class LocalDbKeyStore
    {
        private const byte FormatVersion = 1;
        private const int KeyLength = 32;
        private static string GetKeyDirectory()
        {
            // The key file is looked for in the same directory as DatabaseHelper.DbPath, so
            // changing that path also changes where the key is expected.
            return Path.GetDirectoryName(DatabaseHelper.DbPath);
        }
        public static string GetKeyFilePath()
        {
            return Path.Combine(GetKeyDirectory(), "cube_dz.dpapi");
        }
        public static bool KeyExists()
        {
            return File.Exists(GetKeyFilePath());
        }
        /// <summary>
        /// Throws when a key file already exists, so an existing key is never replaced. The key is
        /// first written to a .tmp file and then moved into place, so the final path never holds a
        /// partly written file.
        /// </summary>
        public static void CreateKey()
        {
            if (KeyExists())
            {
                throw new InvalidOperationException("Ključ lokalne baze već postoji i ne sme se zameniti.");
            }
            string directory = GetKeyDirectory();
            Directory.CreateDirectory(directory);
            byte[] key = RandomNumberGenerator.GetBytes(KeyLength);
            string tempPath = GetKeyFilePath() + ".tmp";
            try
            {
                byte[] protectedKey = ProtectedData.Protect(key, DpapiEntropy, DataProtectionScope.CurrentUser);
                byte[] fileBytes = new byte[protectedKey.Length + 1];
                // Byte 0 is the format version that ReadMasterKey requires to be 1. The DPAPI blob
                // starts at byte 1.
                fileBytes[0] = FormatVersion;
                Buffer.BlockCopy(protectedKey, 0, fileBytes, 1, protectedKey.Length);
                File.WriteAllBytes(tempPath, fileBytes);
                // Because overwrite is false, the move throws instead of replacing a file that
                // appeared at the final path in the meantime.
                File.Move(tempPath, GetKeyFilePath(), false);
            }
            finally
            {
                // The plaintext key is wiped whether or not the write succeeded. A leftover temp
                // file is deleted, and errors during that cleanup are swallowed so they do not
                // hide the original exception.
                CryptographicOperations.ZeroMemory(key);
                try
                {
                    if (File.Exists(tempPath))
                    {
                        File.Delete(tempPath);
                    }
                }
                catch
                {
                }
            }
            // This is reached only after a successful move. HideKeyFile ignores its own errors, so
            // a key file that cannot be marked hidden still works.
            HideKeyFile();
        }
        /// <summary>
        /// Decrypts the key as a test and wipes it at once. Only the NeMozeDaSeDesifruje reason is
        /// turned into a state. Any other LocalDbKeyException is rethrown, for example Nedostaje if
        /// the file disappears between the two existence checks.
        /// </summary>
        public static LocalDbKljucStanje GetKeyState()
        {
            if (!KeyExists())
            {
                return LocalDbKljucStanje.Nedostaje;
            }
            try
            {
                byte[] key = ReadMasterKey();
                CryptographicOperations.ZeroMemory(key);
                return LocalDbKljucStanje.Postoji;
            }
            catch (LocalDbKeyException ex)
            {
                if (ex.Reason() != LocalDbKljucRazlog.NeMozeDaSeDesifruje)
                {
                    throw;
                }
                return LocalDbKljucStanje.NeMozeDaSeDesifruje;
            }
        }
        /// <summary>
        /// Renames the key file to "&lt;key file&gt;.&lt;suffix&gt;.lost" and returns only the new
        /// file name. Afterwards KeyExists is false, so CreateKey can run again. Reusing a suffix
        /// whose target file already exists makes the move throw.
        /// </summary>
        public static string RetireKeyFile(string suffix)
        {
            string text = GetKeyFilePath() + "." + suffix + ".lost";
            File.Move(GetKeyFilePath(), text, false);
            return Path.GetFileName(text);
        }
        public static byte[] DeriveLocalDbKey()
        {
            return DeriveKey(LocalDbLabel);
        }
        public static byte[] DeriveSealKey()
        {
            return DeriveKey(SealLabel);
        }
        /// <summary>
        /// Uses HKDF with no salt, the master key as input keying material and the label as info.
        /// The two labels therefore give unrelated 32-byte keys from the same master key. The
        /// master key copy is wiped even if derivation throws, and the derived array goes to the
        /// caller.
        /// </summary>
        private static byte[] DeriveKey(byte[] label)
        {
            byte[] prk = ReadMasterKey();
            try
            {
                return HKDF.DeriveKey(HashAlgorithmName.SHA256, prk, KeyLength, null, label);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(prk);
            }
        }
        /// <summary>
        /// Every failure after the existence check is reported as NeMozeDaSeDesifruje. This covers
        /// read errors, a file shorter than two bytes or with a version other than 1, a DPAPI
        /// failure such as a blob protected under another Windows user, and a plaintext that is not
        /// exactly 32 bytes.
        /// </summary>
        private static byte[] ReadMasterKey()
        {
            if (!KeyExists())
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.Nedostaje, null);
            }
            byte[] fileBytes;
            try
            {
                fileBytes = File.ReadAllBytes(GetKeyFilePath());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, ex);
            }
            if (fileBytes.Length < 2 || fileBytes[0] != FormatVersion)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, null);
            }
            byte[] key;
            try
            {
                // The range copies everything after the version byte. The entropy must be the same
                // bytes used by CreateKey, or Unprotect throws.
                key = ProtectedData.Unprotect(fileBytes[1..], DpapiEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException inner)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, inner);
            }
            if (key.Length != KeyLength)
            {
                // A plaintext of the wrong length is wiped before throwing, so it does not stay in
                // memory.
                CryptographicOperations.ZeroMemory(key);
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, null);
            }
            return key;
        }
        private static void HideKeyFile()
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(GetKeyFilePath());
                File.SetAttributes(GetKeyFilePath(), attributes | FileAttributes.Hidden);
            }
            catch
            {
            }
        }
        /// <summary>
        /// These fixed entropy bytes are shared by Protect and Unprotect. Changing them makes every
        /// existing key file fail to decrypt.
        /// </summary>
        private static readonly byte[] DpapiEntropy = Encoding.UTF8.GetBytes("DigitalniZapisnik.LocalDb.Kljuc.v1");
        /// <summary>
        /// HKDF info labels, one per purpose. Changing a label changes the key derived for that
        /// purpose.
        /// </summary>
        private static readonly byte[] LocalDbLabel = Encoding.UTF8.GetBytes("DZ-LocalDb-v1");
        private static readonly byte[] SealLabel = Encoding.UTF8.GetBytes("DZ-Pecat-v1");
    }
}
