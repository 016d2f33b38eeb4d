using System.Security.Cryptography;

namespace BRIVENO.SimAtlas.Infrastructure.security;

/// <summary>
/// Key bytes that are wiped from memory when disposed.
/// </summary>
public sealed class SecureByteArray(byte[] bytes) : IDisposable
{
    private readonly byte[] _bytes = bytes;

    public int Length => _bytes.Length;

    public ReadOnlySpan<byte> Data => _bytes;

    public void Dispose() => CryptographicOperations.ZeroMemory(_bytes);
}
