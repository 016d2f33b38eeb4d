/*
 * Defines two enums with fixed numeric values: error codes named after Windows system errors, and
 * a bit-flag set of routing options.
 */
using System.Runtime.InteropServices;
using SystemErrorException = System.Runtime.InteropServices.ExternalException;

namespace BRIVENO.SimAtlas.Infrastructure.cbfs
{
    #region enums

    /// <summary>
    /// Each value is set explicitly and matches the standard Win32 error number of the same name,
    /// so member order (1314 listed before 267) never changes a value.
    /// </summary>
    public enum SystemErrorCode
    {
        ERROR_INVALID_FUNCTION = 1,
        ERROR_FILE_NOT_FOUND = 2,
        ERROR_PATH_NOT_FOUND = 3,
        ERROR_ACCESS_DENIED = 5,
        ERROR_INVALID_DRIVE = 15,
        ERROR_HANDLE_EOF = 38,
        ERROR_INSUFFICIENT_BUFFER = 122,
        ERROR_OPERATION_ABORTED = 995,
        ERROR_INTERNAL_ERROR = 1359,
        ERROR_PRIVILEGE_NOT_HELD = 1314,
        ERROR_DIRECTORY = 267,
        ERROR_DIR_NOT_EMPTY = 145,
    }

    /// <summary>
    /// Each member except None is a single distinct bit, so options combine with |, e.g. OpenEvent
    /// | CloseEvent = 0x20 | 0x80 = 0xA0, and HasFlag tests one bit.
    /// </summary>
    [Flags]
    public enum CbfsRouteFlags
    {
        None = 0,
        FileReadOnly = 0x00000001,
        OpenEvent = 0x00000020,
        CleanupEvent = 0x00000040,
        CloseEvent = 0x00000080,
        EnumerateDirectoryEvent = 0x00000200,
        SetSecurityEvent = 0x00000400,
        GetSecurityEvent = 0x00000800,
        SetFileAttributesEvent = 0x00002000,
        SetFileSizesEvent = 0x00004000,
        SetValidDataLengthEvent = 0x00008000,
        CreateHardLinkEvent = 0x00020000,
        QueryQuotaEvent = 0x00040000,
        SetQuotaEvent = 0x00080000,
        CanFileBeDeletedEvent = 0x00200000,
        IsDirectoryEmptyEvent = 0x00400000,
        RenameEvent = 0x00800000,
        SetEaEvent = 0x01000000,
        QueryEaEvent = 0x02000000
    }

    #endregion
}
