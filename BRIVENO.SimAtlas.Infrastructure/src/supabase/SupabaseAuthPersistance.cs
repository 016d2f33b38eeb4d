/*
 * Persists a Supabase auth Session for the current Windows user. SaveSession serializes it to
 * JSON, encrypts it with DPAPI, and writes it under the "session" key through AuthFileEntries.
 * LoadSession reads it back, decrypts it and deserializes it. DestroySession removes that entry,
 * then overwrites the file with random bytes and deletes it.
 */
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Shared;
using Serilog;
using Supabase.Gotrue;
using Supabase.Gotrue.Interfaces;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

[SupportedOSPlatform("windows")]
public class SupabaseAuthPersistance : IGotrueSessionPersistence<Session>
{
    /// <summary>
    /// Static, so every instance shares the path set by the most recent constructor call.
    /// </summary>
    private static string cachePath = string.Empty;

    public SupabaseAuthPersistance( IAppEnvironmentService envService )
    {
        cachePath = Path.Join( envService.RootPath, AppConstants.AuthFileName ) ?? throw new ArgumentNullException();
    }

    public void SaveSession( Session session )
    {
        try
        {
            string sessionJson = JsonSerializer.Serialize( session );
            byte[] encryptedJson = ProtectData( sessionJson );
            AuthFileEntries.Write( cachePath, "session", encryptedJson );
        }
        catch ( Exception ex )
        {
            Log.Error( "Unable to write encrypted cache file: {0}", ex.Message );
            throw;
        }
    }

    /// <summary>
    /// Returns null both when no entry exists and on any failure.
    /// </summary>
    public Session LoadSession()
    {
        try
        {
            byte[]? encryptedData = AuthFileEntries.Read(cachePath, "session");
            if ( encryptedData == null )
            {
                Log.Debug("Cache file does not exist.");
                return null;
            }

            string sessionJson = UnprotectData( encryptedData );
            Log.Debug("Cache file loaded and decrypted.");

            return JsonSerializer.Deserialize<Session>( sessionJson );
        }
        catch ( Exception ex )
        {
            // Read, decrypt and parse errors are logged and swallowed here, while save and destroy
            // rethrow.
            Log.Error( "Unable to read or decrypt cache file: {0}", ex.Message );
            return null;
        }
    }

    public void DestroySession()
    {
        try
        {
            // The overwrite and delete run only when the file exists and Remove returns true.
            if ( File.Exists(cachePath) && AuthFileEntries.Remove(cachePath, "session") )
            {
                // Overwrite the file with random data to ensure irrecoverability
                byte[] randomData = new byte[256];
                using ( var rng = RandomNumberGenerator.Create() )
                    rng.GetBytes( randomData );

                File.WriteAllBytes( cachePath, randomData );
                File.Delete( cachePath ); // Finally delete
            }
        }
        catch ( Exception ex )
        {
            Log.Error( "Unable to securely delete cache file: {0}", ex.Message );
            throw;
        }
    }

    private byte[] ProtectData( string plainText )
    {
        var plainBytes = Encoding.UTF8.GetBytes(plainText);
        // CurrentUser scope ties decryption to the same Windows account, and UnprotectData must
        // pass the same entropy bytes or Unprotect throws.
        return ProtectedData.Protect(plainBytes, AppConstants.AuthPersistenceEntropy, DataProtectionScope.CurrentUser );
    }

    private string UnprotectData( byte[] protectedData )
    {
        var unprotectedBytes = ProtectedData.Unprotect(protectedData, AppConstants.AuthPersistenceEntropy, DataProtectionScope.CurrentUser );
        return Encoding.UTF8.GetString( unprotectedBytes );
    }
}
