// Stand-in for the CBFS Connect driver's volume side. Storage, media and mounting points are kept
// in memory, and a mounted volume is found by its mounting point. The file calls below stand in
// for the operating system: they raise the file-system events for a caller listing a folder,
// opening, reading and closing a file, as the driver would for a process using the drive.
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace callback.CBFSConnect;

public partial class CBFS
{
    private static readonly ConcurrentDictionary<string, CBFS> Volumes = new();

    private readonly object _filesLock = new();
    private readonly Dictionary<string, (IntPtr Context, int Handles, long FileInfo)> _openFiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<long, (string Path, int ProcessId)> _handles = new();
    private readonly Dictionary<long, string> _routed = new();
    private readonly List<string> _mountingPoints = new();
    private readonly Dictionary<string, string> _settings = new(StringComparer.OrdinalIgnoreCase);
    private string? _productGuid;
    private bool _storageCreated;
    private bool _mediaMounted;
    private long _nextId;

    public bool UseWindowsSecurity { get; set; }
    public bool FireAllOpenCloseEvents { get; set; }
    public int StorageCharacteristics { get; set; }
    public bool ProcessRestrictionsEnabled { get; set; }
    public bool UseAlternateDataStreams { get; set; }

    public event EventHandler<CBFSMountEventArgs>? OnMount;
    public event EventHandler<CBFSUnmountEventArgs>? OnUnmount;
    public event EventHandler<CBFSGetVolumeSizeEventArgs>? OnGetVolumeSize;
    public event EventHandler<CBFSGetVolumeLabelEventArgs>? OnGetVolumeLabel;
    public event EventHandler<CBFSSetVolumeLabelEventArgs>? OnSetVolumeLabel;
    public event EventHandler<CBFSGetVolumeIdEventArgs>? OnGetVolumeId;
    public event EventHandler<CBFSCreateFileEventArgs>? OnCreateFile;
    public event EventHandler<CBFSOpenFileEventArgs>? OnOpenFile;
    public event EventHandler<CBFSCloseFileEventArgs>? OnCloseFile;
    public event EventHandler<CBFSGetFileInfoEventArgs>? OnGetFileInfo;
    public event EventHandler<CBFSEnumerateDirectoryEventArgs>? OnEnumerateDirectory;
    public event EventHandler<CBFSCloseDirectoryEnumerationEventArgs>? OnCloseDirectoryEnumeration;
    public event EventHandler<CBFSCanFileBeDeletedEventArgs>? OnCanFileBeDeleted;
    public event EventHandler<CBFSDeleteFileEventArgs>? OnDeleteFile;
    public event EventHandler<CBFSRenameOrMoveFileEventArgs>? OnRenameOrMoveFile;
    public event EventHandler<CBFSReadFileEventArgs>? OnReadFile;
    public event EventHandler<CBFSWriteFileEventArgs>? OnWriteFile;
    public event EventHandler<CBFSIsDirectoryEmptyEventArgs>? OnIsDirectoryEmpty;

    public void Initialize(string productGuid) => _productGuid = productGuid;

    /// <summary>
    /// "Name=Value" sets a setting; "Name" alone reads it back.
    /// </summary>
    public string Config(string configurationString)
    {
        var parts = configurationString.Split('=', 2);
        if (parts.Length == 2) _settings[parts[0].Trim()] = parts[1].Trim();
        return _settings.TryGetValue(parts[0].Trim(), out var value) ? value : string.Empty;
    }

    /// <summary>
    /// Needs Initialize and the driver installed, as the real driver does.
    /// </summary>
    public void CreateStorage()
    {
        if (_productGuid == null || GetDriverStatus(_productGuid, 2) == NotInstalled)
        {
            throw new CBFSConnectException(1060, "The driver is not installed.");
        }
        _storageCreated = true;
    }

    public void MountMedia(int timeout)
    {
        if (!_storageCreated) throw new CBFSConnectException(21, "No storage has been created.");
        _mediaMounted = true;
        OnMount?.Invoke(this, new CBFSMountEventArgs());
    }

    public void AddMountingPoint(string mountingPoint, int flags, long authenticationId)
    {
        if (!_mediaMounted) throw new CBFSConnectException(21, "No media is mounted.");
        if (!Volumes.TryAdd(mountingPoint, this)) throw new CBFSConnectException(85, "The mounting point is in use.");
        _mountingPoints.Add(mountingPoint);
    }

    public void RemoveMountingPoint(int index, string mountingPoint, int flags, long authenticationId)
    {
        if (!_mountingPoints.Remove(mountingPoint)) throw new CBFSConnectException(2, "No such mounting point.");
        Volumes.TryRemove(mountingPoint, out _);
    }

    public void DeleteStorage(bool forceUnmount)
    {
        if (!_storageCreated) throw new CBFSConnectException(21, "No storage has been created.");
        foreach (var point in _mountingPoints) Volumes.TryRemove(point, out _);
        _mountingPoints.Clear();
        if (_mediaMounted) OnUnmount?.Invoke(this, new CBFSUnmountEventArgs());
        _mediaMounted = _storageCreated = false;
    }

    /// <summary>
    /// The stand-in driver has no icons registered with it.
    /// </summary>
    public bool IsIconRegistered(string iconId) => false;

    public void SetIcon(string iconId)
    {
    }

    public int GetHandleCreatorProcessId(long handleInfo)
    {
        lock (_filesLock) return _handles.TryGetValue(handleInfo, out var handle) ? handle.ProcessId : 0;
    }

    /// <summary>
    /// Later reads of the file go to the given local file without raising OnReadFile.
    /// </summary>
    public bool RouteToFile(long fileInfo, string path, int flags)
    {
        if (!File.Exists(path)) return false;
        lock (_filesLock) _routed[fileInfo] = path;
        return true;
    }

    /// <summary>
    /// The volume mounted at the mounting point, as the operating system would reach it.
    /// </summary>
    public static CBFS? FindMounted(string mountingPoint) => Volumes.TryGetValue(mountingPoint, out var volume) ? volume : null;

    public List<string> ListDirectory(string directoryName)
    {
        var names = new List<string>();
        var context = IntPtr.Zero;
        while (true)
        {
            var e = new CBFSEnumerateDirectoryEventArgs { DirectoryName = directoryName, EnumerationContext = context, Restart = context == IntPtr.Zero };
            OnEnumerateDirectory?.Invoke(this, e);
            Check(e);
            context = e.EnumerationContext;
            if (!e.FileFound) break;
            names.Add(e.FileName);
        }
        OnCloseDirectoryEnumeration?.Invoke(this, new CBFSCloseDirectoryEnumerationEventArgs { EnumerationContext = context });
        return names;
    }

    /// <summary>
    /// Opens a file for a process and returns the handle; a refusal throws with the answered code.
    /// </summary>
    public long OpenFile(string fileName, int processId)
    {
        var info = new CBFSGetFileInfoEventArgs { FileName = fileName };
        OnGetFileInfo?.Invoke(this, info);
        Check(info);
        if (!info.FileExists) throw new CBFSConnectException(2, "The file does not exist.");

        lock (_filesLock)
        {
            var handle = ++_nextId;
            _handles[handle] = (fileName, processId);
            var open = _openFiles.TryGetValue(fileName, out var existing) ? existing : (Context: IntPtr.Zero, Handles: 0, FileInfo: ++_nextId);
            var e = new CBFSOpenFileEventArgs { FileName = fileName, FileContext = open.Context, HandleInfo = handle, FileInfo = open.FileInfo };
            OnOpenFile?.Invoke(this, e);
            if (e.ResultCode != 0)
            {
                _handles.Remove(handle);
                Check(e);
            }
            _openFiles[fileName] = (e.FileContext, open.Handles + 1, open.FileInfo);
            return handle;
        }
    }

    public byte[] ReadFile(long handle, long position, int count)
    {
        string fileName;
        (IntPtr Context, int Handles, long FileInfo) open;
        lock (_filesLock)
        {
            fileName = _handles[handle].Path;
            open = _openFiles[fileName];
            if (_routed.TryGetValue(open.FileInfo, out var routedPath))
            {
                using var routed = File.OpenRead(routedPath);
                routed.Position = position;
                var data = new byte[count];
                return data[..routed.ReadAtLeast(data, count, throwOnEndOfStream: false)];
            }
        }

        var buffer = Marshal.AllocHGlobal(Math.Max(count, 1));
        try
        {
            var e = new CBFSReadFileEventArgs { FileName = fileName, FileContext = open.Context, Position = position, Buffer = buffer, BytesToRead = count };
            OnReadFile?.Invoke(this, e);
            Check(e);
            var result = new byte[e.BytesRead];
            Marshal.Copy(buffer, result, 0, result.Length);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void CloseFile(long handle)
    {
        lock (_filesLock)
        {
            var fileName = _handles[handle].Path;
            _handles.Remove(handle);
            var open = _openFiles[fileName];
            var e = new CBFSCloseFileEventArgs { FileName = fileName, FileContext = open.Context };
            OnCloseFile?.Invoke(this, e);
            if (open.Handles > 1)
            {
                _openFiles[fileName] = (open.Context, open.Handles - 1, open.FileInfo);
            }
            else
            {
                _openFiles.Remove(fileName);
                _routed.Remove(open.FileInfo);
            }
            Check(e);
        }
    }

    private static void Check(CBFSEventArgs e)
    {
        if (e.ResultCode != 0) throw new CBFSConnectException(e.ResultCode, $"The file system answered error {e.ResultCode}.");
    }
}
