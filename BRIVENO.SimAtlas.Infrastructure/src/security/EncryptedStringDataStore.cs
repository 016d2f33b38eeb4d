/*
 * Keeps one string in a file encrypted with Windows DPAPI for the current user, with fixed entropy
 * from AppConstants, and can read or wipe it again. SaveData creates any missing folder and
 * replaces the file with the protected bytes. LoadData reverses this and returns null when the
 * path is empty, the file is missing, or it can't be read or decrypted; in the last case it also
 * tries to delete the file. SaveData and DeleteData rethrow after logging.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Versioning;
using BRIVENO.SimAtlas.Shared;

namespace BRIVENO.SimAtlas.Infrastructure.security
{
    /// <summary>
    /// ProtectedData is available only on Windows.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public static class EncryptedStringDataStore
    {
        public static void SaveData(string filePath, string data)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("File path cannot be null or empty", nameof(filePath));
            if (string.IsNullOrEmpty(data)) throw new ArgumentException("Data cannot be null or empty", nameof(data));

            try
            {
                var directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                var buffer = ProtectData(data);
                // WriteAllBytes replaces any existing file, so each save overwrites the previous
                // value.
                File.WriteAllBytes(filePath, buffer);
                Serilog.Log.Debug("String data saved and encrypted successfully at {FilePath}", filePath);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Unable to write encrypted string data file at {FilePath}: {Error}", filePath, ex.Message);
                throw;
            }
        }

        public static string? LoadData(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
            {
                Serilog.Log.Warning("File path cannot be null or empty");
                return null;
            }

            try
            {
                if (!File.Exists(filePath))
                {
                    Serilog.Log.Debug("Encrypted data file does not exist at {FilePath}", filePath);
                    return null;
                }

                var encryptedBytes = File.ReadAllBytes(filePath);
                return UnprotectData(encryptedBytes);
            }
            catch (Exception ex)
            {
                // A file written by another Windows user or with different entropy fails to
                // decrypt and is treated as corrupt. Removing it makes later loads return null
                // straight away.
                Serilog.Log.Error("Unable to read or decrypt string data file at {FilePath}: {Error}", filePath, ex.Message);
                
                // Try to delete corrupted file
                try
                {
                    if (File.Exists(filePath))
                    {
                        File.Delete(filePath);
                        Serilog.Log.Debug("Deleted corrupted encrypted data file at {FilePath}", filePath);
                    }
                }
                catch
                {
                    // Ignore cleanup failures
                }

                return null;
            }
        }

        public static void DeleteData(string filePath)
        {
            if (string.IsNullOrEmpty(filePath)) throw new ArgumentException("File path cannot be null or empty", nameof(filePath));

            try
            {
                if (File.Exists(filePath))
                {
                    // Securely overwrite the file before deleting
                    var randomData = new byte[256];
                    // WriteAllBytes replaces the file's content with exactly 256 random bytes
                    // before it is deleted, whatever its earlier size.
                    using (var rng = RandomNumberGenerator.Create())
                    {
                        rng.GetBytes(randomData);
                    }
                    
                    File.WriteAllBytes(filePath, randomData);
                    File.Delete(filePath);
                    Serilog.Log.Debug("Encrypted data file securely deleted at {FilePath}", filePath);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Unable to securely delete encrypted data file at {FilePath}: {Error}", filePath, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Encodes the text as UTF-8 and protects it in CurrentUser scope, so only the same Windows
        /// account can decrypt it, using the same entropy in UnprotectData.
        /// </summary>
        private static byte[] ProtectData(string plainText)
        {
            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            return ProtectedData.Protect(plainBytes, AppConstants.LoginDataStoreEntropy, DataProtectionScope.CurrentUser);
        }

        /// <summary>
        /// Throws a CryptographicException for the wrong user, wrong entropy or damaged bytes,
        /// which LoadData catches.
        /// </summary>
        private static string UnprotectData(byte[] protectedData)
        {
            var plainBytes = ProtectedData.Unprotect(protectedData, AppConstants.LoginDataStoreEntropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plainBytes);
        }
    }
}
