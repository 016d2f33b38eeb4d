namespace BRIVENO.SimAtlas.Application.Services;

/// <summary>
/// Named RSA key pairs whose private keys stay with the key store.
/// </summary>
public interface IRsaKeyService
{
    bool GetOrCreateKeyPair(string keyName, int keySize = 2048);
    string ExportPublicKey(string keyName);
    T DecryptWithCallback<T>(string keyName, byte[] encryptedData, Func<byte[], T> callback);
}
