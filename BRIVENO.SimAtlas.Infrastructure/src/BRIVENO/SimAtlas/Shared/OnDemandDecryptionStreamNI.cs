using System.Security.Cryptography;

namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// A read-only, seekable view of an encrypted cache file that decrypts only the bytes that are
/// read (AES-CTR, so any position can be reached). The key is checked against the success header
/// when the stream is made.
/// </summary>
public sealed class OnDemandDecryptionStreamNI : OnDemandDecryptionStream
{
    private const int BlockSize = 16;
    private readonly Stream _inner;
    private readonly Aes _aes;
    private readonly byte[] _nonce = new byte[CryptoUtils.NonceSize];
    private readonly long _contentStart;
    private long _position;

    public OnDemandDecryptionStreamNI(Stream inner, byte[] key)
    {
        _inner = inner;
        _aes = Aes.Create();
        _aes.Key = key;
        CryptographicOperations.ZeroMemory(key);
        _contentStart = CryptoUtils.HeaderSize + CryptoUtils.SuccessHeader.Length;

        _inner.Position = CryptoUtils.Magic.Length;
        _inner.ReadExactly(_nonce);
        var header = new byte[CryptoUtils.SuccessHeader.Length];
        ReadAt(-CryptoUtils.SuccessHeader.Length, header);
        if (!header.AsSpan().SequenceEqual(CryptoUtils.SuccessHeader))
        {
            Dispose();
            throw new InvalidOperationException("Decryption failed: success header not found.");
        }
    }

    public override bool CanRead => true;
    public override bool CanSeek => true;
    public override bool CanWrite => false;
    public override long Length => _inner.Length - _contentStart;

    public override long Position
    {
        get => _position;
        set => _position = value;
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        var n = (int)Math.Max(0, Math.Min(count, Length - _position));
        if (n == 0) return 0;
        ReadAt(_position, buffer.AsSpan(offset, n));
        _position += n;
        return n;
    }

    /// <summary>
    /// Decrypts the bytes at a content position; the success header sits just before position 0.
    /// </summary>
    private void ReadAt(long contentPosition, Span<byte> destination)
    {
        _inner.Position = _contentStart + contentPosition;
        _inner.ReadExactly(destination);

        var streamOffset = contentPosition + CryptoUtils.SuccessHeader.Length;
        var counter = new byte[BlockSize];
        var keystream = new byte[BlockSize];
        for (var i = 0; i < destination.Length;)
        {
            var block = (streamOffset + i) / BlockSize;
            var within = (int)((streamOffset + i) % BlockSize);
            _nonce.CopyTo(counter, 0);
            AddToCounter(counter, block);
            _aes.EncryptEcb(counter, keystream, PaddingMode.None);
            for (; within < BlockSize && i < destination.Length; within++, i++)
            {
                destination[i] ^= keystream[within];
            }
        }
    }

    /// <summary>
    /// Adds the block number to the nonce as a big-endian 128-bit counter.
    /// </summary>
    private static void AddToCounter(byte[] counter, long block)
    {
        var carry = (ulong)block;
        for (var i = counter.Length - 1; i >= 0 && carry != 0; i--)
        {
            var sum = counter[i] + (carry & 0xFF);
            counter[i] = (byte)sum;
            carry = (carry >> 8) + (sum >> 8);
        }
    }

    /// <summary>
    /// A position past the end throws ArgumentOutOfRangeException, which the drive reports as end
    /// of file.
    /// </summary>
    public override long Seek(long offset, SeekOrigin origin)
    {
        var position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _position + offset,
            _ => Length + offset
        };
        if (position > Length) throw new ArgumentOutOfRangeException(nameof(offset));
        return _position = position;
    }

    public override void Flush()
    {
    }

    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _aes.Dispose();
            _inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
