namespace BRIVENO.SimAtlas.Shared;

/// <summary>
/// A read-only stream that decrypts an encrypted cache file as it is read.
/// </summary>
public abstract class OnDemandDecryptionStream : Stream
{
}
