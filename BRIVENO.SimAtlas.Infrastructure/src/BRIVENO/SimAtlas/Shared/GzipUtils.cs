using System.IO.Compression;

namespace BRIVENO.SimAtlas.Shared;

public static class GzipUtils
{
    private static bool HasGzipMagic(ReadOnlySpan<byte> header) => header.Length >= 2 && header[0] == 0x1F && header[1] == 0x8B;

    public static bool IsGzipped(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Span<byte> header = stackalloc byte[2];
        return HasGzipMagic(header[..stream.ReadAtLeast(header, 2, throwOnEndOfStream: false)]);
    }

    /// <summary>
    /// Looks at the next two bytes and puts the stream back where it was.
    /// </summary>
    public static bool IsGzipped(Stream stream)
    {
        var position = stream.Position;
        Span<byte> header = stackalloc byte[2];
        var read = stream.ReadAtLeast(header, 2, throwOnEndOfStream: false);
        stream.Position = position;
        return HasGzipMagic(header[..read]);
    }

    /// <summary>
    /// Decompresses the stream, which is closed, into a memory stream positioned at its start.
    /// </summary>
    public static MemoryStream UnzipFile(Stream gzipStream)
    {
        var result = new MemoryStream();
        using (var gzip = new GZipStream(gzipStream, CompressionMode.Decompress))
        {
            gzip.CopyTo(result);
        }
        result.Position = 0;
        return result;
    }

    /// <summary>
    /// Decompresses a file; source and target may be the same path. The output is written to a
    /// temporary file first (in tempDirectory when given, else beside the target) and then moved.
    /// </summary>
    public static void UnzipFile(string sourcePath, string targetPath, string? tempDirectory = null)
    {
        var tempPath = Path.Combine(tempDirectory ?? Path.GetDirectoryName(Path.GetFullPath(targetPath))!, Guid.NewGuid().ToString("N") + ".unzip.tmp");
        try
        {
            using (var source = File.OpenRead(sourcePath))
            using (var gzip = new GZipStream(source, CompressionMode.Decompress))
            using (var target = File.Create(tempPath))
            {
                gzip.CopyTo(target);
            }
            File.Move(tempPath, targetPath, overwrite: true);
        }
        finally
        {
            File.Delete(tempPath);
        }
    }

    /// <summary>
    /// A TAR archive carries "ustar" at offset 257 of its first header block. Reads that block.
    /// </summary>
    public static bool IsTarFile(Stream stream)
    {
        var block = new byte[512];
        var read = stream.ReadAtLeast(block, block.Length, throwOnEndOfStream: false);
        return read >= 262 && block.AsSpan(257, 5).SequenceEqual("ustar"u8);
    }

    public static bool IsTarFile(string path)
    {
        using var stream = File.OpenRead(path);
        return IsTarFile(stream);
    }
}
