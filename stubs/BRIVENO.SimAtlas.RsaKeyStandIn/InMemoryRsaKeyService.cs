// Stand-in for the Windows CSP key containers behind SecureRsaKeyService, for use off Windows:
// real RSA key pairs made with RSA.Create(), kept in memory per key name for the process's life.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using BRIVENO.SimAtlas.Application.Services;

namespace BRIVENO.SimAtlas.RsaKeyStandIn;

public sealed class InMemoryRsaKeyService : IRsaKeyService
{
    private readonly ConcurrentDictionary<string, RSA> _keys = new();

    public bool GetOrCreateKeyPair(string keyName, int keySize = 2048)
    {
        _keys.GetOrAdd(keyName, _ => RSA.Create(keySize));
        return true;
    }

    public string ExportPublicKey(string keyName) =>
        Convert.ToBase64String(_keys[keyName].ExportSubjectPublicKeyInfo());

    /// <summary>
    /// The plaintext is wiped once the callback has run.
    /// </summary>
    public T DecryptWithCallback<T>(string keyName, byte[] encryptedData, Func<byte[], T> callback)
    {
        var plain = _keys[keyName].Decrypt(encryptedData, RSAEncryptionPadding.OaepSHA256);
        try
        {
            return callback(plain);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
        }
    }
}
