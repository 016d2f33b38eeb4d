using System.Security.Cryptography;

namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// Checks a file against the MD5 it is named or listed by.
/// </summary>
public static class HashVerifier
{
    /// <summary>
    /// True when the file's MD5 matches (hex, any case). On a mismatch the file is deleted when
    /// asked to, and an InvalidDataException is thrown when asked to; otherwise false is returned.
    /// With verifyHash off, only the file's existence is checked.
    /// </summary>
    public static bool VerifyFileHash(string filePath, string expectedHash, bool verifyHash = true, bool deleteOnFailure = false,
        bool throwOnMismatch = false, bool logHashes = false)
    {
        if (!File.Exists(filePath)) return false;
        if (!verifyHash) return true;

        string actualHash;
        using (var stream = File.OpenRead(filePath))
        {
            actualHash = Convert.ToHexString(MD5.HashData(stream));
        }
        if (logHashes)
        {
            Log.Debug("Hash of {FilePath}: expected {Expected}, actual {Actual}", filePath, expectedHash, actualHash);
        }
        if (string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (deleteOnFailure)
        {
            File.Delete(filePath);
        }
        if (throwOnMismatch)
        {
            throw new InvalidDataException($"Hash mismatch for {filePath}: expected {expectedHash}, got {actualHash}.");
        }
        return false;
    }
}
