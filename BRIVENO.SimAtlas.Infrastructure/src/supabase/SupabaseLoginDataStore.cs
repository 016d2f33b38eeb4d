using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

/// <summary>
/// Keeps email and password as DPAPI-encrypted JSON. A file that cannot be decrypted or parsed is
/// deleted on load.
/// </summary>
[SupportedOSPlatform("windows")]
public class SupabaseLoginDataStore
{
    private readonly string _cachePath;

    public SupabaseLoginDataStore( IAppEnvironmentService envService )
    {
        if ( envService == null )
        {
            throw new ArgumentNullException(nameof(envService));
        }

        // RootPath is checked here because the file path is built from it once and never changes.
        if ( envService.RootPath == null )
        {
            throw new ArgumentNullException(nameof(envService.RootPath));
        }

        _cachePath = Path.Join( envService.RootPath, AppConstants.AuthFileName );
    }

    /// <summary>
    /// Saves the user's login credentials (email and password) to an encrypted file.
    /// </summary>
    /// <param name="email">The user's email address</param>
    /// <param name="password">The user's password</param>
    public void SaveLoginData( string email, string password )
    {
        // Both values are required, and the file is never touched if either one is empty.
        if ( string.IsNullOrEmpty( email ) )
        {
            throw new ArgumentException("Email cannot be null or empty", nameof(email));
        }

        if ( string.IsNullOrEmpty( password ) )
        {
            throw new ArgumentException("Password cannot be null or empty", nameof(password));
        }

        try
        {
            var loginData = new LoginData
            {
                Email = email,
                Password = password
            };

            string jsonData = JsonSerializer.Serialize( loginData );
            var encryptedData = ProtectData(jsonData);

            AuthFileEntries.Write( _cachePath, "login", encryptedData );
            Log.Debug("Login data saved and encrypted successfully");
        }
        catch ( Exception ex )
        {
            Log.Error("Unable to write encrypted login data file: {0}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Loads the user's login credentials from the encrypted file.
    /// </summary>
    /// <param name="email">The retrieved email address (empty if failed)</param>
    /// <param name="password">The retrieved password (empty if failed)</param>
    /// <returns>True if login data was successfully loaded, false otherwise</returns>
    public bool LoadLoginData( out string email, out string password )
    {
        // The out values start empty, so every failed path returns false with empty strings.
        email = string.Empty;
        password = string.Empty;

        try
        {
            var encryptedData = AuthFileEntries.Read(_cachePath, "login");
            if ( encryptedData == null )
            {
                Log.Debug("Login data file does not exist.");
                return false;
            }

            string jsonData = UnprotectData( encryptedData );
            LoginData? loginData = JsonSerializer.Deserialize<LoginData>( jsonData );

            // Integrity check - ensure loginData is not null and has valid data
            if ( loginData == null ||
                 string.IsNullOrEmpty( loginData.Email ) ||
                 string.IsNullOrEmpty( loginData.Password ) )
            {
                Log.Error("Login data integrity check failed.");
                // This path returns false but keeps the file, unlike the decryption failure path
                // below.
                return false;
            }

            email = loginData.Email;
            password = loginData.Password;

            Log.Debug("Login data file loaded and decrypted successfully.");
            return true;
        }
        catch ( Exception ex )
        {
            Log.Error("Unable to read or decrypt login data file: {0}", ex.Message);

            // If decryption fails, try to delete the corrupted file
            try
            {
                // Any read, decrypt or parse failure drops the login entry (and the file once
                // nothing else is in it) so later loads do not fail
                // the same way. Errors from the delete are swallowed so the method still returns
                // false.
                if ( File.Exists( _cachePath ) && AuthFileEntries.Remove( _cachePath, "login" ) )
                {
                    File.Delete( _cachePath );
                    Log.Debug("Deleted corrupted login data file.");
                }
            }
            catch
            {
                // Ignore deletion errors
            }

            email = string.Empty;
            password = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// Securely deletes the login data file.
    /// </summary>
    public void DeleteLoginData()
    {
        try
        {
            if ( File.Exists( _cachePath ) && AuthFileEntries.Remove( _cachePath, "login" ) )
            {
                // Overwrite the file with random data to ensure irrecoverability
                var randomData = new byte[256];
                using ( var rng = RandomNumberGenerator.Create() )
                {
                    rng.GetBytes( randomData );
                }

                // The random bytes replace the stored credentials before the file is removed.
                File.WriteAllBytes( _cachePath, randomData );
                File.Delete( _cachePath );
                Log.Debug("Login data file securely deleted.");
            }
        }
        catch ( Exception ex )
        {
            Log.Error("Unable to securely delete login data file: {0}", ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Computes a dynamic entropy component based on machine and user identifiers.
    /// </summary>
    /// <returns>Machine and user-specific entropy bytes.</returns>
    private byte[] GetDynamicEntropy()
    {
        // The entropy depends on the machine name and the user name. If either changes, saved data
        // no longer decrypts, and LoadLoginData then deletes the file.
        string machineName = Environment.MachineName;
        string userName = Environment.UserName;

        // Combine constant and machine/user-specific data
        string combinedEntropy = $"{Convert.ToBase64String(AppConstants.LoginDataStoreEntropy)}|{machineName}|{userName}";
        return Encoding.UTF8.GetBytes(combinedEntropy);
    }

    /// <summary>
    /// Protects the plain text data using Windows DPAPI with dynamic entropy.
    /// </summary>
    /// <param name="plainText">The text to encrypt</param>
    /// <returns>Encrypted byte array</returns>
    private byte[] ProtectData( string plainText )
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // Protect and Unprotect must build the entropy the same way, or every load fails.
        var dynamicEntropy = GetDynamicEntropy( ); // Use dynamic entropy
        return ProtectedData.Protect( plainBytes, dynamicEntropy, DataProtectionScope.CurrentUser );
    }

    /// <summary>
    /// Unprotects the encrypted data using Windows DPAPI with dynamic entropy.
    /// </summary>
    /// <param name="protectedData">The encrypted byte array</param>
    /// <returns>Decrypted text</returns>
    private string UnprotectData( byte[] protectedData )
    {
        var dynamicEntropy = GetDynamicEntropy( ); // Use dynamic entropy
        var unprotectedBytes = ProtectedData.Unprotect(protectedData, dynamicEntropy, DataProtectionScope.CurrentUser );
        return Encoding.UTF8.GetString( unprotectedBytes );
    }

    /// <summary>
    /// Data model for storing login credentials.
    /// </summary>
    private class LoginData
    {
        /// <summary>
        /// The user's email address
        /// </summary>
        public string Email { get; set; } = string.Empty;

        /// <summary>
        /// The user's password
        /// </summary>
        public string Password { get; set; } = string.Empty;
    }
}
