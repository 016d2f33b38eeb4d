using System.Text.Json.Serialization;

namespace BRIVENO.SimAtlas.Domain.Models;

/// <summary>
/// A file of a release. Its content is kept in the cache under its MD5; ArchiveName names the
/// bundle it is also shipped in, when there is one.
/// </summary>
public class FileNode : FileSystemNodeBase
{
    public string MD5 { get; set; } = string.Empty;
    public long Length { get; set; }
    public bool Encrypted { get; set; }
    public string? ArchiveName { get; set; }

    /// <summary>
    /// Told when the virtual drive opens the file.
    /// </summary>
    [JsonIgnore]
    public Action<FileNodeActionEventArgs>? FileNodeAction { get; set; }

    public override long GetTotalFileSize() => Length;
}
