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
        [System.Runtime.CompilerServices.SpecialName]
        private static string GetKeyDirectory()
        {
            // The key file is looked for in the same directory as DatabaseHelper.DbPath, so
            // changing that path also changes where the key is expected.
            string directory = Path.GetDirectoryName(DatabaseHelper.DbPath);
            return directory;
        }
        [System.Runtime.CompilerServices.SpecialName]
        public static string GetKeyFilePath()
        {
            string directory = GetKeyDirectory();
            return Path.Combine(directory, "cube_dz.dpapi");
        }
        [System.Runtime.CompilerServices.SpecialName]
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
            bool exists = KeyExists();
            if (exists)
            {
                throw new InvalidOperationException("Ključ lokalne baze već postoji i ne sme se zameniti.");
            }
            string directory = GetKeyDirectory();
            Directory.CreateDirectory(directory);
            byte[] key = RandomNumberGenerator.GetBytes(32);
            string tempPath = GetKeyFilePath() + ".tmp";
            try
            {
                byte[] protectedKey = ProtectedData.Protect(key, LocalDbKeyStore.DpapiEntropy, DataProtectionScope.CurrentUser);
                byte[] fileBytes = new byte[protectedKey.Length + 1];
                // Byte 0 is the format version that ReadMasterKey requires to be 1. The DPAPI blob
                // starts at byte 1.
                fileBytes[0] = 1;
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
                    bool tempExists = File.Exists(tempPath);
                    if (tempExists)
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
            LocalDbKeyStore.HideKeyFile();
        }
        /// <summary>
        /// Decrypts the key as a test and wipes it at once. Only the NeMozeDaSeDesifruje reason is
        /// turned into a state. Any other LocalDbKeyException is rethrown, for example Nedostaje if
        /// the file disappears between the two existence checks.
        /// </summary>
        public static LocalDbKljucStanje GetKeyState()
        {
            bool missing = !KeyExists();
            LocalDbKljucStanje result;
            if (missing)
            {
                result = LocalDbKljucStanje.Nedostaje;
            }
            else
            {
                try
                {
                    byte[] key = LocalDbKeyStore.ReadMasterKey();
                    CryptographicOperations.ZeroMemory(key);
                    result = LocalDbKljucStanje.Postoji;
                }
                catch (LocalDbKeyException ex)
                {
                    bool undecryptable = ex.Reason() == LocalDbKljucRazlog.NeMozeDaSeDesifruje;
                    if (!undecryptable)
                    {
                        throw;
                    }
                    result = LocalDbKljucStanje.NeMozeDaSeDesifruje;
                }
            }
        return result;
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
            return LocalDbKeyStore.DeriveKey(LocalDbKeyStore.LocalDbLabel);
        }
        public static byte[] DeriveSealKey()
        {
            return LocalDbKeyStore.DeriveKey(LocalDbKeyStore.SealLabel);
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
            byte[] result;
            try
            {
                result = HKDF.DeriveKey(HashAlgorithmName.SHA256, prk, 32, null, label);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(prk);
            }
        return result;
        }
        /// <summary>
        /// Every failure after the existence check is reported as NeMozeDaSeDesifruje. This covers
        /// read errors, a file shorter than two bytes or with a version other than 1, a DPAPI
        /// failure such as a blob protected under another Windows user, and a plaintext that is not
        /// exactly 32 bytes.
        /// </summary>
        private static byte[] ReadMasterKey()
        {
            bool missing = !LocalDbKeyStore.KeyExists();
            byte[] result;
            if (missing)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.Nedostaje, null);
            }
            byte[] array;
            try
            {
                array = File.ReadAllBytes(LocalDbKeyStore.GetKeyFilePath());
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, ex);
            }
            bool flag = array.Length < 2 || array[0] != 1;
            if (flag)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, null);
            }
            byte[] key;
            try
            {
                // The range copies everything after the version byte. The entropy must be the same
                // bytes used by CreateKey, or Unprotect throws.
                key = ProtectedData.Unprotect(array[1..], LocalDbKeyStore.DpapiEntropy, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException inner)
            {
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, inner);
            }
            bool flag2 = key.Length != 32;
            if (flag2)
            {
                // A plaintext of the wrong length is wiped before throwing, so it does not stay in
                // memory.
                CryptographicOperations.ZeroMemory(key);
                throw new LocalDbKeyException(LocalDbKljucRazlog.NeMozeDaSeDesifruje, null);
            }
            result = key;
        return result;
        }
        private static void HideKeyFile()
        {
            try
            {
                FileAttributes attributes = File.GetAttributes(LocalDbKeyStore.GetKeyFilePath());
                File.SetAttributes(LocalDbKeyStore.GetKeyFilePath(), attributes | FileAttributes.Hidden);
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
