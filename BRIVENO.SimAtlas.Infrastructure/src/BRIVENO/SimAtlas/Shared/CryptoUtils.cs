namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// Encrypted cache files start with a magic tag, then a 16-byte nonce, then the AES-CTR
/// ciphertext of a 16-byte success header followed by the content.
/// </summary>
public static class CryptoUtils
{
    public static ReadOnlySpan<byte> Magic => "SAENC001"u8;
    public static ReadOnlySpan<byte> SuccessHeader => "SIMATLAS-OK-HDR!"u8;
    public const int NonceSize = 16;

    public static int HeaderSize => Magic.Length + NonceSize;

    public static bool IsEncryptedFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Span<byte> tag = stackalloc byte[Magic.Length];
        return stream.ReadAtLeast(tag, tag.Length, throwOnEndOfStream: false) == tag.Length && tag.SequenceEqual(Magic);
    }
}
