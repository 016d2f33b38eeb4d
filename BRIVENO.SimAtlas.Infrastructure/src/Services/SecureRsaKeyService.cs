using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using BRIVENO.SimAtlas.Application.Services;
using System.Collections.Concurrent;

namespace BRIVENO.SimAtlas.Infrastructure.Services
{
    /// <summary>
    /// Manages RSA key pairs stored in Windows CSP key containers, whose private keys
    /// are protected by the operating system.
    /// Decrypted plaintext is cleared from process memory right after the caller's callback has run.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public class SecureRsaKeyService : IRsaKeyService, IDisposable
    {
        private readonly ILogger<SecureRsaKeyService> _logger;

        private const string _keyContainerPrefix = "BRIVENO.SimAtlas.RSA.";

        private bool _disposed;
        
        // Track all keys managed by this instance for cleanup
        private readonly HashSet<string> _managedKeys = new();

        public SecureRsaKeyService(ILogger<SecureRsaKeyService> logger)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        #region Key Generation and Management

        /// <summary>
        /// Create or retrieve an RSA key pair stored in a Windows CSP key container.
        /// The private key is protected by the OS.
        /// </summary>
        /// <param name="keyName">Unique name for the key container</param>
        /// <param name="keySize">Key size in bits (default: 2048, max recommended: 4096)</param>
        /// <returns>True if the key pair was created or found, false on failure</returns>
        public bool GetOrCreateKeyPair(string keyName, int keySize = 2048)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name cannot be empty", nameof(keyName));

            var containerName = _keyContainerPrefix + keyName;

            try
            {
                var cspParams = new CspParameters
                {
                    KeyContainerName = containerName,
                    Flags = CspProviderFlags.NoPrompt
                };

                using var rsa = new RSACryptoServiceProvider(keySize, cspParams);

                // Validate the key pair was created/accessed successfully
                rsa.ExportParameters(false);
                rsa.PersistKeyInCsp = true;  // key survives this process

                // Track managed key for cleanup
                _managedKeys.Add(keyName);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to create or retrieve RSA key {KeyName}", keyName);
                return false;
            }
        }

        /// <summary>
        /// Export public key in Base64 format for transmission
        /// </summary>
        /// <param name="keyName">Name of the key to export</param>
        /// <returns>Base64 encoded public key</returns>
        public string ExportPublicKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name cannot be empty", nameof(keyName));

            var containerName = _keyContainerPrefix + keyName;

            try
            {
                // Use CSP to export public key only (no sensitive data)
                var cspParams = new CspParameters
                {
                    KeyContainerName = containerName,
                    Flags = CspProviderFlags.UseExistingKey
                };
                
                using var rsa = new RSACryptoServiceProvider(cspParams);
                var parameters = rsa.ExportParameters(false); // false = public key only

                // Convert to .NET RSA format for proper Base64 encoding
                using var rsaForExport = RSA.Create();
                rsaForExport.ImportParameters(parameters);
                
                var publicKeyDer = rsaForExport.ExportSubjectPublicKeyInfo();
                return Convert.ToBase64String(publicKeyDer);
            }
            catch (CryptographicException ex)
            {
                _logger.LogError(ex, "Failed to export public key for {KeyName}", keyName);
                throw new InvalidOperationException($"Failed to export public key: {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Check if data is in hex format
        /// </summary>
        /// <param name="data">Data to check</param>
        /// <returns>True if data is valid hex string</returns>
        private bool IsHexString(byte[] data)
        {
            if (data == null || data.Length == 0) return false;
            
            // Check if all bytes are valid hex characters (0-9, A-F, a-f)
            foreach (byte b in data)
            {
                char c = (char)b;
                if (!(c >= '0' && c <= '9' || c >= 'A' && c <= 'F' || c >= 'a' && c <= 'f'))
                    return false;
            }
            
            return true;
        }

        /// <summary>
        /// Convert hex string to byte array
        /// </summary>
        /// <param name="hex">Hex string to convert</param>
        /// <returns>Converted byte array</returns>
        private byte[] HexStringToByteArray(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return Array.Empty<byte>();
            
            // Handle odd-length hex strings by padding with leading zero
            if (hex.Length % 2 == 1)
                hex = "0" + hex;
                
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// Decrypts data with the stored key and passes the plaintext to a callback.
        /// Hex-encoded payloads are converted to binary and passed on without decryption.
        /// Decrypted plaintext is zeroed from process memory immediately after the callback.
        /// </summary>
        /// <typeparam name="T">Return type from callback processing</typeparam>
        /// <param name="keyName">Name of the key container</param>
        /// <param name="encryptedData">Encrypted data to decrypt</param>
        /// <param name="callback">Function to process the decrypted plaintext</param>
        /// <returns>Result of callback processing</returns>
        public T DecryptWithCallback<T>(string keyName, byte[] encryptedData, Func<byte[], T> callback)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name cannot be empty", nameof(keyName));

            if (encryptedData == null || encryptedData.Length == 0)
                throw new ArgumentException("Encrypted data cannot be null or empty", nameof(encryptedData));
                
            if (callback == null)
                throw new ArgumentNullException(nameof(callback));

            var containerName = _keyContainerPrefix + keyName;

            // Check if data is in hex format first
            if (IsHexString(encryptedData))
            {
                // Convert hex string to binary
                var hexString = System.Text.Encoding.UTF8.GetString(encryptedData);
                var binaryData = HexStringToByteArray(hexString);
                
                // Process binary data directly without CSP decryption
                return callback(binaryData);
            }

            // Configure CSP parameters for decryption with RSA CSP
            var cspParams = new CspParameters
            {
                KeyContainerName = containerName,
                Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt
            };

            using var decryptRsaCsp = new RSACryptoServiceProvider(cspParams);
            
            try
            {
                // Use multiple padding schemes for better compatibility
                using var decryptRsa = RSA.Create();
                var privateKey = decryptRsaCsp.ExportParameters(true); // includes private key
                try
                {
                    decryptRsa.ImportParameters(privateKey);
                }
                finally
                {
                    // The exported copy is zeroed at once, so the private key stays only in decryptRsa
                    foreach (var part in new[] { privateKey.D, privateKey.P, privateKey.Q, privateKey.DP, privateKey.DQ, privateKey.InverseQ })
                        CryptographicOperations.ZeroMemory(part);
                }
                
                var paddingSchemes = new[] 
                {
                    RSAEncryptionPadding.OaepSHA256,
                    RSAEncryptionPadding.OaepSHA1
                };
                
                Exception lastException = null;
                
                foreach (var padding in paddingSchemes)
                {
                    try
                    {
                        byte[] decrypted = null;
                        try
                        {
                            decrypted = decryptRsa.Decrypt(encryptedData, padding);
                            return callback(decrypted);
                        }
                        finally
                        {
                            // Zero plaintext from process memory immediately after callback
                            if (decrypted != null)
                                Array.Clear(decrypted, 0, decrypted.Length);
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        _logger.LogDebug("Decryption with {PaddingScheme} failed: {Message}", padding.ToString(), ex.Message);
                        lastException = ex;
                    }
                }
                
                // All decryption attempts failed
                if (lastException != null)
                {
                    _logger.LogError(lastException, "All decryption attempts failed with key {KeyName}", keyName);
                    throw new InvalidOperationException($"Decryption failed with all supported padding schemes", lastException);
                }
                
                throw new InvalidOperationException("Decryption failed for unknown reasons");
            }
            catch (CryptographicException ex)
            {
                throw new InvalidOperationException($"Decryption failed: {ex.Message}", ex);
            }
            catch (Exception ex) when (ex is not InvalidOperationException)
            {
                // Re-throw other exceptions as-is
                throw;
            }
        }

        /// <summary>
        /// Check if a key container exists
        /// </summary>
        /// <param name="keyName">Name of the key to check</param>
        /// <returns>True if key exists, false otherwise</returns>
        public bool KeyExists(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name cannot be empty", nameof(keyName));

            var containerName = _keyContainerPrefix + keyName;

            try
            {
                var cspParams = new CspParameters
                {
                    KeyContainerName = containerName,
                    Flags = CspProviderFlags.UseExistingKey
                };

                using var rsa = new RSACryptoServiceProvider(cspParams);
                return true; // If we get here without exception, key exists
            }
            catch (CryptographicException)
            {
                return false; // Key doesn't exist or access denied
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error checking if key {KeyName} exists", keyName);
                return false;
            }
        }

        /// <summary>
        /// Delete a key container (use with caution)
        /// </summary>
        /// <param name="keyName">Name of the key to delete</param>
        /// <returns>True if deletion was successful or key doesn't exist</returns>
        public bool DeleteKey(string keyName)
        {
            if (string.IsNullOrWhiteSpace(keyName))
                throw new ArgumentException("Key name cannot be empty", nameof(keyName));

            var containerName = _keyContainerPrefix + keyName;

            try
            {
                // Access the existing key to delete it
                var cspParams = new CspParameters
                {
                    KeyContainerName = containerName
                };

                using var deleteRsa = new RSACryptoServiceProvider(cspParams);
                deleteRsa.PersistKeyInCsp = false; // This marks the key for deletion
                deleteRsa.Clear(); // This actually deletes the container
                
                return true;
            }
            catch (CryptographicException ex)
            {
                _logger.LogError(ex, "Failed to delete key {KeyName} - key may not exist", keyName);
                return false;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unexpected error deleting key {KeyName}", keyName);
                return false;
            }
        }

        #endregion

        #region Resource Management and Cleanup

        /// <summary>
        /// Dispose pattern implementation to ensure proper cleanup of cryptographic resources
        /// </summary>
        /// <param name="disposing">True if disposing managed resources</param>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Clean up managed keys when disposing
                    foreach (var keyName in _managedKeys.ToList())
                    {
                        try
                        {
                            DeleteKey(keyName);
                            _managedKeys.Remove(keyName);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex, "Failed to delete RSA key {KeyName} during disposal", keyName);
                        }
                    }
                }
                
                _disposed = true;
            }
        }

        /// <summary>
        /// Public dispose method
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Clear managed keys tracking
        /// </summary>
        public void Clear()
        {
            _managedKeys.Clear();
        }

        #endregion
    }
}
