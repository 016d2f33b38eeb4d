// Stand-in for the CBFS Connect library's event arguments: the fields the driver hands a
// file-system implementation and the answers it reads back (ResultCode 0 means success).
namespace callback.CBFSConnect;

public class CBFSEventArgs : EventArgs
{
    public int ResultCode { get; set; }
}

public class CBFSFileEventArgs : CBFSEventArgs
{
    public string FileName { get; set; } = string.Empty;
}

public class CBFSFileTimesEventArgs : CBFSFileEventArgs
{
    public DateTime CreationTime { get; set; }
    public DateTime LastAccessTime { get; set; }
    public DateTime LastWriteTime { get; set; }
    public long Size { get; set; }
    public long Attributes { get; set; }
    public long FileId { get; set; }
}

public class CBFSMountEventArgs : CBFSEventArgs { }
public class CBFSUnmountEventArgs : CBFSEventArgs { }
public class CBFSGetVolumeSizeEventArgs : CBFSEventArgs { public long TotalSectors { get; set; } public long AvailableSectors { get; set; } }
public class CBFSGetVolumeLabelEventArgs : CBFSEventArgs { public string Buffer { get; set; } = string.Empty; }
public class CBFSSetVolumeLabelEventArgs : CBFSEventArgs { }
public class CBFSGetVolumeIdEventArgs : CBFSEventArgs { public int VolumeId { get; set; } }
public class CBFSCreateFileEventArgs : CBFSFileEventArgs { }
public class CBFSCanFileBeDeletedEventArgs : CBFSFileEventArgs { public bool CanBeDeleted { get; set; } }
public class CBFSDeleteFileEventArgs : CBFSFileEventArgs { }
public class CBFSRenameOrMoveFileEventArgs : CBFSFileEventArgs { }
public class CBFSWriteFileEventArgs : CBFSFileEventArgs { }
public class CBFSIsDirectoryEmptyEventArgs : CBFSFileEventArgs { }
public class CBFSCloseNamedStreamsEnumerationEventArgs : CBFSFileEventArgs { }
public class CBFSEnumerateHardLinksEventArgs : CBFSFileEventArgs { }
public class CBFSCloseHardLinksEnumerationEventArgs : CBFSFileEventArgs { }
public class CBFSCreateHardLinkEventArgs : CBFSFileEventArgs { }
public class CBFSFsctlEventArgs : CBFSFileEventArgs { }
public class CBFSSetReparsePointEventArgs : CBFSFileEventArgs { }
public class CBFSGetReparsePointEventArgs : CBFSFileEventArgs { }
public class CBFSDeleteReparsePointEventArgs : CBFSFileEventArgs { }
public class CBFSEjectedEventArgs : CBFSEventArgs { }

public class CBFSSecurityEventArgs : CBFSFileEventArgs
{
    public int SecurityInformation { get; set; }
    public IntPtr SecurityDescriptor { get; set; }
}

public class CBFSSetFileSecurityEventArgs : CBFSSecurityEventArgs { }

public class CBFSGetFileSecurityEventArgs : CBFSSecurityEventArgs
{
    public int BufferLength { get; set; }
    public int DescriptorLength { get; set; }
}

public class CBFSOpenFileEventArgs : CBFSFileEventArgs
{
    public IntPtr FileContext { get; set; }
    public long HandleInfo { get; set; }
    public long FileInfo { get; set; }
}

public class CBFSCloseFileEventArgs : CBFSFileEventArgs
{
    public IntPtr FileContext { get; set; }
}

public class CBFSGetFileInfoEventArgs : CBFSFileTimesEventArgs
{
    public bool FileExists { get; set; }
    public long AllocationSize { get; set; }
}

public class CBFSEnumerateDirectoryEventArgs : CBFSFileTimesEventArgs
{
    public string DirectoryName { get; set; } = string.Empty;
    public string Mask { get; set; } = "*";
    public bool Restart { get; set; }
    public IntPtr EnumerationContext { get; set; }
    public bool FileFound { get; set; }
}

public class CBFSCloseDirectoryEnumerationEventArgs : CBFSEventArgs
{
    public IntPtr EnumerationContext { get; set; }
}

public class CBFSReadFileEventArgs : CBFSFileEventArgs
{
    public IntPtr FileContext { get; set; }
    public long Position { get; set; }
    public IntPtr Buffer { get; set; }
    public long BytesToRead { get; set; }
    public long BytesRead { get; set; }
}

public class CBFSGetFileNameByFileIdEventArgs : CBFSEventArgs
{
    public long FileId { get; set; }
    public string FilePath { get; set; } = string.Empty;
}
