// Replacement for DPAPI (System.Security.Cryptography.ProtectedData), which exists only on
// Windows. Data is encrypted with AES-GCM under a random key kept in a file in the user's
// profile; the entropy is bound in as associated data, so a wrong entropy or a changed byte fails.
// Compiled only when not building on Windows.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

public static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private static readonly object KeyLock = new();

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var result = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, result.AsSpan(NonceSize + TagSize), result.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(result, 0);
        return result;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
        {
            throw new CryptographicException("The data is not valid protected data.");
        }
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    private static byte[] UserKey()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), ".protected-data");
        var keyFile = Path.Combine(folder, "user.key");
        lock (KeyLock)
        {
            if (File.Exists(keyFile))
            {
                return File.ReadAllBytes(keyFile);
            }
            Directory.CreateDirectory(folder);
            var key = RandomNumberGenerator.GetBytes(32);
            File.WriteAllBytes(keyFile, key);
            if (!OperatingSystem.IsWindows())
            {
                File.SetUnixFileMode(keyFile, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            return key;
        }
    }
}
