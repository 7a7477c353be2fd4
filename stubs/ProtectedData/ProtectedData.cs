/*
 * Stand-in for Windows DPAPI (ProtectedData), for the tests on Linux. Like DPAPI it wraps data
 * under a secret of the current user and the caller's entropy: AES-GCM with a key derived by
 * HKDF-SHA256 from the user's secret, the entropy and the scope. The user's secret is 32 random
 * bytes kept in the user's ApplicationData folder (DpapiStandIn/user.key), made on first use, so
 * another user profile, another entropy or a changed blob fails to unwrap with a
 * CryptographicException, as DPAPI does.
 */
namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser = 0,
        LocalMachine = 1
    }

    public static class ProtectedData
    {
        private const int NonceLength = 12;
        private const int TagLength = 16;

        public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);

            var nonce = RandomNumberGenerator.GetBytes(NonceLength);
            var blob = new byte[NonceLength + TagLength + userData.Length];
            using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagLength);
            aes.Encrypt(nonce, userData, blob.AsSpan(NonceLength + TagLength), blob.AsSpan(NonceLength, TagLength));
            nonce.CopyTo(blob, 0);
            return blob;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);
            if (encryptedData.Length < NonceLength + TagLength)
                throw new CryptographicException("The data is invalid.");

            var data = new byte[encryptedData.Length - NonceLength - TagLength];
            using var aes = new AesGcm(DeriveKey(optionalEntropy, scope), TagLength);
            aes.Decrypt(
                encryptedData.AsSpan(0, NonceLength),
                encryptedData.AsSpan(NonceLength + TagLength),
                encryptedData.AsSpan(NonceLength, TagLength),
                data);
            return data;
        }

        private static byte[] DeriveKey(byte[]? entropy, DataProtectionScope scope)
        {
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, UserSecret(), 32, entropy ?? [], Text.Encoding.UTF8.GetBytes("DPAPI stand-in " + scope));
        }

        private static byte[] UserSecret()
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DpapiStandIn", "user.key");
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }
    }
}
