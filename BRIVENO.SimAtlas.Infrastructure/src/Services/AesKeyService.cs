/*
 * Fetches RSA-encrypted AES keys per package through the Supabase key provider, keeps the
 * encrypted text in an in-memory cache, and decrypts it on demand with a named RSA key pair. The
 * constructor makes sure that RSA pair exists and that the injected Supabase service also acts as
 * a key provider. GetKeyForPackageAsync reads the cache first. On a miss it calls
 * DownloadKeyForReleaseAsync with retries for network-type errors, then RSA-decrypts the key and
 * turns hex text into raw bytes. DownloadKeyForReleaseAsync can also be called ahead of time to
 * fill the cache for many packages, and ClearKeys empties it.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Infrastructure.security;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using Microsoft.Extensions.Logging;
using System.Security.Cryptography;
using System.Text;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

public class AesKeyService : IAesKeyService
{
    private readonly ISupabaseService _supabaseService;
    private readonly ISupabaseKeyProvider _keyProvider;
    private readonly IRsaKeyService _rsaKeyService;
    private readonly ILogger<AesKeyService> _logger;
    private readonly string _rsaKeyName = "SupabaseSecrets2";
    /// <summary>
    /// Maps a package id string to its base64 RSA-encrypted key; only the encrypted text is stored
    /// here, and decrypted bytes are returned to the caller, not cached.
    /// </summary>
    private Dictionary<string, string> _rsaKeyCache = [];

    public AesKeyService(
        ISupabaseService supabaseService,
        IRsaKeyService rsaKeyService,
        ILogger<AesKeyService> logger)
    {
        _supabaseService = supabaseService ?? throw new ArgumentNullException(nameof(supabaseService));
        _rsaKeyService = rsaKeyService ?? throw new ArgumentNullException(nameof(rsaKeyService));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

        // The download method lives on ISupabaseKeyProvider, so the one injected service must
        // implement both interfaces or construction fails.
        if (_supabaseService is not ISupabaseKeyProvider keyProvider)
        {
            throw new InvalidOperationException("The provided ISupabaseService implementation does not implement ISupabaseKeyProvider");
        }
        _keyProvider = keyProvider;

        // DecryptKey relies on this named pair, and GetOrCreateKeyPair reports failure as false,
        // so the service refuses to be built without a usable pair.
        if (!_rsaKeyService.GetOrCreateKeyPair(_rsaKeyName, keySize: 2048))
        {
            throw new InvalidOperationException("Failed to create or retrieve RSA key pair for AES key service.");
        }
    }

    public async Task<SecureByteArray> GetKeyForPackageAsync(string packageId)
    {
        string keyToUse = string.Empty;
        if (_rsaKeyCache.TryGetValue(packageId, out var rsaEncryptedKey))
        {
            keyToUse = rsaEncryptedKey;
        }
        else
        {
            // Downloading with retry logic
            Exception? lastException = null;
            const int maxRetries = 2;
            
            // attempt runs 0, 1, 2, giving three tries; on the last try a transient error matches
            // neither catch filter and propagates to the caller unchanged.
            for (int attempt = 0; attempt <= maxRetries; attempt++)
            {
                try
                {
                    await DownloadKeyForReleaseAsync([packageId]);
                    if (_rsaKeyCache.TryGetValue(packageId, out var rekey))
                    {
                        if (attempt > 0)
                        {
                            _logger.LogInformation(
                                "Successfully retrieved AES key for package {PackageId} after {Attempts} attempt(s)",
                                packageId, attempt + 1);
                        }
                        keyToUse = rekey;
                        break; // Success, exit retry loop
                    }
                    else
                    {
                        // A plain Exception is not transient, so a download that succeeds but
                        // returns no key for this id is logged and rethrown at once, without
                        // retrying.
                        throw new Exception($"No AES key found for project ID {packageId} in cache or after download. The key may not exist in the database.");
                    }
                }
                catch (Exception ex) when (IsTransientException(ex) && attempt < maxRetries)
                {
                    lastException = ex;
                    // Delay is 500 * 2^attempt: attempt 0 waits 500 ms, attempt 1 waits 1000 ms.
                    var delayMs = (int)(500 * Math.Pow(2, attempt)); // Exponential backoff: 500ms, 1s
                    _logger.LogWarning(ex,
                        "Failed to download AES key for package {PackageId} (attempt {Attempt}/{MaxAttempts}). Retrying in {DelayMs}ms. Error: {Error}",
                        packageId, attempt + 1, maxRetries + 1, delayMs, ex.Message);
                    
                    await Task.Delay(delayMs);
                }
                catch (Exception ex) when (!IsTransientException(ex))
                {
                    // Non-transient exception, fail immediately
                    _logger.LogError(ex, 
                        "Failed to download AES key for package {PackageId} with non-retryable error", 
                        packageId);
                    throw;
                }
            }
            
            // If we exhausted retries without success
            if (string.IsNullOrEmpty(keyToUse))
            {
                var errorMessage = $"No AES key found for project ID {packageId} in cache or after download.";
                if (lastException != null)
                {
                    errorMessage += $" Last error after {maxRetries + 1} attempts: {lastException.Message}";
                    _logger.LogError(lastException, errorMessage);
                }
                throw new Exception(errorMessage, innerException: lastException);
            }
        }

        // RSA decryption runs on every call, whether the encrypted key came from the cache or a
        // fresh download.
        byte[] decryptedKeyBytes = DecryptKey(keyToUse);

        // The decrypted AES key may be hex encoded, convert to raw key bytes
        if (IsHexString(decryptedKeyBytes))
        {
            // The UTF-8 text is hex-decoded to raw bytes, e.g. 64 hex characters become a 32-byte
            // key.
            decryptedKeyBytes = Convert.FromHexString(Encoding.UTF8.GetString(decryptedKeyBytes));
        }
        
        return new SecureByteArray(decryptedKeyBytes);
    }

    /// <summary>
    /// Treats the plaintext as hex text only if it is 32 to 128 bytes long and every byte is an
    /// ASCII hex digit; anything else is used as raw key bytes.
    /// </summary>
    private bool IsHexString(byte[]? data)
    {
        // Check if data is null or empty
        if (data == null || data.Length == 0)
        {
            return false;
        }
        
        // Hex string must have a plausible key length
        if (data.Length < 32 || data.Length > 128)
        {
            return false;
        }
        
        // Check each character is a valid hex digit
        foreach (char c in data)
        {
            if (!((c >= '0' && c <= '9') ||
                  (c >= 'A' && c <= 'F') ||
                  (c >= 'a' && c <= 'f')))
            {
                return false;
            }
        }
        
        return true;
    }

    /// <summary>
    /// Base64-decodes the stored text, RSA-decrypts it with the named key pair, and returns a fresh
    /// array holding the plaintext. Invalid base64 or a decryption failure is logged and rethrown.
    /// </summary>
    private byte[] DecryptKey(string rsaEncryptedKey)
    {
        // try to decrypt as base64
        try
        {
            var rsaEncryptedKeyBytes = Convert.FromBase64String(rsaEncryptedKey);


            try
            {
                // The callback copies the plaintext it is handed into a new array that the caller
                // then owns.
                return _rsaKeyService.DecryptWithCallback<byte[]>(_rsaKeyName, rsaEncryptedKeyBytes, (bytes) => {
                    byte[] result = new byte[bytes.Length];
                    bytes.CopyTo(result, 0);
                    return result;
                });
            }
            finally
            {
                // Zeroes the ciphertext buffer whether decryption succeeded or threw.
                CryptographicOperations.ZeroMemory(rsaEncryptedKeyBytes);
            }

        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to decrypt RSA encrypted key");
            throw;
        }
    }
    
    /// <summary>
    /// Only these shapes count as retryable. For example, a TaskCanceledException without an inner
    /// TimeoutException, such as a plain cancellation, is not retried.
    /// </summary>
    private static bool IsTransientException(Exception ex)
    {
        return ex switch
        {
            HttpRequestException => true, // Network errors
            System.Net.Sockets.SocketException => true, // Connection issues
            IOException { InnerException: System.Net.Sockets.SocketException } => true,
            TaskCanceledException { InnerException: TimeoutException } => true, // Request timeout
            _ => false
        };
    }

    /// <summary>
    /// After clearing, the next GetKeyForPackageAsync call for any package downloads its key again.
    /// </summary>
    public void ClearKeys()
    {
        _rsaKeyCache.Clear();
        _logger.LogDebug("Cleared AES key cache");
    }

    /// <summary>
    /// Downloads keys for a set of ids and overwrites any cached entry for the same id. Existing
    /// entries for other ids are kept. Null or empty secrets are skipped with a warning, and
    /// requested ids missing from the reply are logged. Any failure is rethrown as-is, so the
    /// caller's transient check sees the original exception type.
    /// </summary>
    public async Task DownloadKeyForReleaseAsync(HashSet<string> packages)
    {
        try
        {
            _logger.LogDebug("Downloading AES keys for {Count} package(s): {PackageIds}", 
                packages.Count, string.Join(", ", packages));

            var secrets = await _keyProvider.DownloadAesKeysAsync(packages);

            _logger.LogDebug("Received {Count} AES key(s) from server", secrets.Count);

            // Add new/updated keys to cache (dictionary handles duplicates automatically)
            var keysAdded = 0;
            var packageIdsReturned = new HashSet<string>();
            foreach (var secret in secrets)
            {
                // The id is converted to a string so it can be compared with the requested string
                // ids and used as the cache key.
                packageIdsReturned.Add(secret.PackageId.ToString());
                if (secret.RsaEncryptedSecret != null && !string.IsNullOrEmpty(secret.RsaEncryptedSecret))
                {
                    _rsaKeyCache[secret.PackageId.ToString()] = secret.RsaEncryptedSecret;
                    keysAdded++;
                }
                else
                {
                    _logger.LogWarning("Package {PackageId} returned with null or empty encrypted secret", 
                        secret.PackageId);
                }
            }

            // Log which packages were requested but not returned
            var missingPackages = packages.Except(packageIdsReturned).ToList();
            if (missingPackages.Count > 0)
            {
                _logger.LogWarning("Requested package IDs not returned from server: {MissingPackages}", 
                    string.Join(", ", missingPackages));
            }

            _logger.LogDebug("Added {KeysAdded} AES key(s) to cache", keysAdded);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Failed to load AES keys from Supabase for {Count} projects: {PackageIds}", 
                packages.Count, string.Join(", ", packages));
            throw;
        }
    }
}
