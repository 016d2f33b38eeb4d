namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

/// <summary>
///     Defines constants and flags used for Cbfs file system operations and notifications.
/// </summary>
/// <remarks>
///     This static class provides buffer size constants and bit flags for controlling Cbfs file operations, attributes
///     and access rights. The flags correspond to native Windows file system attributes and options.
/// </remarks>
public static class CbFlags
{
    /// <summary>
    ///     Specifies the size, in bytes, of the temporary buffer allocated for each Cbfs operation.
    /// </summary>
    public const int BUFFER_SIZE = 1048576;

    public const int SECTOR_SIZE = 512;

    /// <summary>
    /// Backup semantics lets CreateFile open directories as well as files. The reparse point flag
    /// opens the link itself rather than its target.
    /// </summary>
    public const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
    public const uint FILE_FLAG_OPEN_REPARSE_POINT = 0x00200000;

    public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;
    public const uint FILE_READ_DATA = 0x00000001;
    public const uint FILE_WRITE_DATA = 0x00000002;
    public const uint FILE_APPEND_DATA = 0x00000004;
    public const uint FILE_READ_EA = 0x00000008;
    public const uint FILE_WRITE_EA = 0x00000010;
    public const uint FILE_READ_ATTRIBUTES = 0x00000080;
    public const uint FILE_WRITE_ATTRIBUTES = 0x00000100;
    public const uint FILE_ATTRIBUTE_ARCHIVE = 0x00000020;
    public const uint SYNCHRONIZE = 0x00100000;
    public const uint READ_CONTROL = 0x00020000;
    /// <summary>
    /// Both standard read and write rights are READ_CONTROL alone, so each composite below carries
    /// it once.
    /// </summary>
    public const uint STANDARD_RIGHTS_READ = READ_CONTROL;
    public const uint STANDARD_RIGHTS_WRITE = READ_CONTROL;
    /// <summary>
    /// Worked value: 0x00020000 | 0x1 | 0x80 | 0x8 | 0x00100000 = 0x00120089.
    /// </summary>
    public const uint GENERIC_READ = STANDARD_RIGHTS_READ | FILE_READ_DATA | FILE_READ_ATTRIBUTES | FILE_READ_EA | SYNCHRONIZE;
    /// <summary>
    /// Worked value: 0x00020000 | 0x2 | 0x100 | 0x10 | 0x4 | 0x00100000 = 0x00120116.
    /// </summary>
    public const uint GENERIC_WRITE = STANDARD_RIGHTS_WRITE | FILE_WRITE_DATA | FILE_WRITE_ATTRIBUTES | FILE_WRITE_EA | FILE_APPEND_DATA | SYNCHRONIZE;
    public const uint FSCTL_SET_REPARSE_POINT = 0x000900A4;
    public const uint FSCTL_GET_REPARSE_POINT = 0x000900A8;
    public const uint FSCTL_DELETE_REPARSE_POINT = 0x000900AC;

    /// <summary>
    /// Create disposition values: FILE_OPEN needs an existing file, and FILE_OPEN_IF opens it or
    /// creates it.
    /// </summary>
    public const uint FILE_OPEN = 0x00000001;

    public const uint FILE_OPEN_IF = 0x00000003;

    /// <summary>
    ///     Specifies the zero filetime value, which matches 1601-01-01 00:00:00 UTC, i.e. the number of 100-nanosecond
    ///     intervals that have elapsed since January 1, 1601 (UTC).
    /// </summary>
    public static readonly DateTime ZERO_FILETIME = DateTime.FromFileTimeUtc(0);
}
