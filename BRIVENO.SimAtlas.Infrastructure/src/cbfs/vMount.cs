/*
 * Exposes a read-only virtual drive through the CBFS component: the folder and file tree comes
 * from RootNode, and file content comes from IFileRepository. Callers run Initialize with a
 * configuration and then Mount, which configures the component, subscribes the event handlers
 * once, creates storage, mounts media and adds the mounting point; Unmount or Dispose undo this.
 * The driver then calls the CB* handlers on its own threads. File opens check the handle creator's
 * PID against _grantedProcesses, which the simulator monitor fills and drains, then fetch the
 * content and hand the driver a GCHandle to a ContextWrapper that later reads and closes use.
 * Creation, writes, deletion and renames are refused.
 */
using callback.CBFSConnect;
using BRIVENO.SimAtlas.Application;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Events;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Repositories;
using BRIVENO.SimAtlas.Shared;
using Microsoft.Win32.SafeHandles;
using Serilog;
using Serilog.Debugging;
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using static BRIVENO.SimAtlas.Infrastructure.Utils;
namespace BRIVENO.SimAtlas.Infrastructure.cbfs
{
    /// <summary>
    /// Holds one CBFS instance for its whole life, so Mount runs setup on the same component each
    /// time, with handler subscription guarded by _handlersSubscribed.
    /// </summary>
    public class vMount : IVirtualFileSystemService, IDisposable
    {
        /// <summary>
        /// With ProcessMonitoring false, no simulator events are subscribed and no running
        /// simulator is granted, so only explicit AddGrantedProcess calls let non-manifest files
        /// and deeper folders open.
        /// </summary>
        public vMount(IFileRepository repository, ISimulatorMonitorService simulatorMonitorService, IUserSettingsService userSettingsService, bool ProcessMonitoring = true)
        {
            _repository = repository;
            _simulatorMonitorService = simulatorMonitorService;
            _userSettingsService = userSettingsService;

            if (ProcessMonitoring)
            {
                InitProcessMonitoring();
            }
        }

        private void InitProcessMonitoring()
        {
            // Handlers are attached before the running list is read, so a simulator verified in
            // between is still granted; a double grant does nothing because AddGrantedProcess uses
            // TryAdd.
            _simulatorMonitorService.SimulatorVerified += (s, e) =>
            {
                if (e.Process == null) return;
                AddGrantedProcess(e.Process);
            };

            // Closing a simulator revokes the entry stored under its PID, so later opens from that
            // PID are refused until it is granted again.
            _simulatorMonitorService.SimulatorClosed += (s, e) =>
            {
                if (e.Process == null) return;
                RemoveGrantedProcess(e.Process);
            };

            // Grant access to already verified simulators at startup
            foreach (var simProcess in _simulatorMonitorService.RunningSimulators.Values)
            {
                if (simProcess.IsVerified)
                {
                    AddGrantedProcess(simProcess.Process);
                }
            }

            // Monitoring starts only after both handlers and the startup grants are in place.
            _simulatorMonitorService.StartMonitoring(2000);
        }

        /// <summary>
        /// The Win32 invalid-handle value, -1 held as a pointer-sized integer.
        /// </summary>
        public nint INVALID_HANDLE_VALUE => new IntPtr(-1);
        public VolumeConfiguration? Configuration { get; private set; }
        /// <summary>
        /// One component instance serves every mount; SetupCBFS sets several of these properties
        /// again before each mount.
        /// </summary>
        private CBFS _cbfsConn = new CBFS()
        {
            UseWindowsSecurity = false,
            RuntimeLicense = CBConstants.RuntimeLicense,
            FireAllOpenCloseEvents = true
        };
        private readonly object _routeToFileLock = new object();
        private readonly SemaphoreSlim _routeToFileLimit = new SemaphoreSlim(1, 1);
        private readonly Lock _cbfsLock = new Lock();
        /// <summary>
        /// Root of the in-memory tree that every open, info query and listing resolves paths
        /// against; the same object is kept for the instance's life.
        /// </summary>
        public FolderNode RootNode { get; } = new FolderNode("root");

        /// <summary>
        /// Keyed by PID, so an access check is a single lookup; the WeakReference keeps an entry
        /// from holding its Process object alive.
        /// </summary>
        private readonly ConcurrentDictionary<int, GrantedProcessInfo> _grantedProcesses = [];
        /// <summary>
        /// Used as a concurrent set of (PID, file) pairs; the byte value is never read.
        /// </summary>
        private readonly ConcurrentDictionary<(int pid, string fileName), byte> _loggedRejections = [];
        /// <summary>
        /// Set by the first SetupCBFS so later mounts do not add each handler again, which would
        /// make a multicast event run it twice.
        /// </summary>
        private bool _handlersSubscribed;

        private IFileRepository _repository;
        private ISimulatorMonitorService _simulatorMonitorService;
        private IUserSettingsService _userSettingsService;

        /// <summary>
        /// Stores the configuration before checking it, so a failed check still leaves it set;
        /// Mount refuses to run until this has been called, and both paths must be non-empty.
        /// </summary>
        public void Initialize(VolumeConfiguration config)
        {
            Configuration = config;
            if (string.IsNullOrEmpty(Configuration.RootPath))
                throw new Exception("Root path is not set");
            if (string.IsNullOrEmpty(Configuration.MountingPoint))
                throw new Exception("Mounting point is not set");
        }

        /// <summary>
        /// Exited processes are skipped, and a PID that is already granted keeps its first entry
        /// because TryAdd does not overwrite.
        /// </summary>
        public void AddGrantedProcess(Process process)
        {
            if (process == null || process.HasExited) return;
            var info = new GrantedProcessInfo
            {
                ProcessId = process.Id,
                ProcessName = process.ProcessName,
                GrantedAt = DateTime.UtcNow,
                ProcessRef = new WeakReference<Process>(process),
            };
            _grantedProcesses.TryAdd(process.Id, info);
        }

        /// <summary>
        /// Removes by PID only, so whatever entry is stored under that PID is revoked.
        /// </summary>
        public void RemoveGrantedProcess(Process process)
        {
            if (process == null) return;
            _grantedProcesses.TryRemove(process.Id, out _);
        }

        /// <summary>
        /// Access follows the process that created the handle, not the thread running the callback;
        /// only its PID is compared.
        /// </summary>
        private bool ValidateProcessAccess(long handleInfo)
        {
            var pid = _cbfsConn.GetHandleCreatorProcessId(handleInfo);
            return _grantedProcesses.ContainsKey(pid);
        }

        private void LogRejectedAccess(long handleInfo, string fileName)
        {
            var pid = _cbfsConn.GetHandleCreatorProcessId(handleInfo);
            // Each (pid, file) pair is logged once, also when driver threads reject at once. The
            // set grows with every distinct rejected pair.
            if (_loggedRejections.TryAdd((pid, fileName), 0))
            {
                // GetProcessById throws when the PID no longer names a running process, and the
                // name then stays "unknown".
                var name = "unknown";
                try { name = Process.GetProcessById(pid)?.ProcessName ?? "unknown"; }
                catch { /* process may have exited */ }
                Log.Warning("VFS access denied: PID={ProcessId}, Name={ProcessName}, File={FileName}",
                    pid, name, fileName);
            }
        }

        /// <summary>
        /// Dispose only unmounts; it does not unsubscribe the handlers or release the component.
        /// </summary>
        public void Dispose()
        {
            if (Unmount() != 0)
                Log.Error("Failed to unmount the virtual file system.");
        }

        /// <summary>
        /// Returns 0 on success, 1 when Initialize has not run, or the CBFS error code of the first
        /// step that throws; steps before the failing one stay done, e.g. a media failure leaves
        /// the created storage in place.
        /// </summary>
        public int Mount()
        {
            if (Configuration == null)
            {
                Log.Error("Configuration is not set. Cannot mount the virtual file system.");
                return 1;
            }

            SetupCBFS();

            try
            {
                _cbfsConn.CreateStorage();
            }
            catch (CBFSConnectException ex)
            {
                Log.Error(ex, "Failed to create storage, error {0} ({1})");
                return ex.Code;
            }

            try
            {
                _cbfsConn.MountMedia(0);
            }
            catch (CBFSConnectException ex)
            {
                Log.Error(ex, "Failed to mount media, error {0} ({1})");
                return ex.Code;
            }

            try
            {
                // A bare drive letter gets its colon here, e.g. "Q" becomes "Q:", and the change
                // is written back into Configuration so Unmount removes the same string.
                if (Configuration.MountingPoint.Length == 1)
                    Configuration.MountingPoint = Configuration.MountingPoint + ":";
                AddMountingPoint(Configuration.MountingPoint);
            }
            catch (CBFSConnectException ex)
            {
                Log.Error(ex, "Failed to add mounting point, error {0} ({1})");
                return ex.Code;
            }

            // The icon is applied only when it is already registered with the component.
            if (_cbfsConn.IsIconRegistered("sample_icon"))
                _cbfsConn.SetIcon("sample_icon");

            Log.Information("Mounting complete. {0} is now accessible.", Configuration.MountingPoint);
            return 0;
        }

        /// <summary>
        /// Removes the mounting point, then deletes storage; a failure in the first step is only
        /// logged so deletion still runs, and the return value reflects only the deletion: 0 on
        /// success, 1 otherwise.
        /// </summary>
        public int Unmount()
        {
            try
            {
                // If Configuration was never set, this dereference throws and the general catch
                // logs it.
                _cbfsConn?.RemoveMountingPoint(-1, Configuration!.MountingPoint, 0, 0);
            }
            catch (CBFSConnectException ex)
            {
                Log.Warning(ex, "Failed to remove mounting point, error {0} ({1})");
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to remove mounting point, error {0}");
            }

            try
            {
                _cbfsConn?.DeleteStorage(true);
                Log.Information("Disk unmounted.");
                return 0;
            }
            catch (CBFSConnectException ex)
            {
                Log.Warning(ex, "Failed to delete storage, error {0} ({1})");
                return 1;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to delete storage, error {0} ({1})");
                return 1;
            }
        }

        /// <summary>
        /// Runs before every CreateStorage: the driver version is checked and the component bound
        /// to CBConstants.Guid before any property is set. With process restrictions off, access
        /// control rests on the handlers' own PID checks.
        /// </summary>
        private void SetupCBFS()
        {
            CbfsHelpers.CheckDriverVersion();
            _cbfsConn.Initialize(CBConstants.Guid);
            _cbfsConn.StorageCharacteristics = 0;
            // The sector size given to the driver must match the divisor CBGetVolumeSize uses, or
            // the reported size would be wrong.
            _cbfsConn.Config("SectorSize=" + CbFlags.SECTOR_SIZE.ToString());
            _cbfsConn.FireAllOpenCloseEvents = true;
            _cbfsConn.ProcessRestrictionsEnabled = false;
            _cbfsConn.UseAlternateDataStreams = false;
            // Every Mount() runs this setup, but the handlers are subscribed once.
            if (_handlersSubscribed) return;
            _handlersSubscribed = true;

            _cbfsConn.OnMount += CBMount;
            _cbfsConn.OnUnmount += CBUnmount;
            _cbfsConn.OnGetVolumeSize += CBGetVolumeSize;
            _cbfsConn.OnGetVolumeLabel += CBGetVolumeLabel;
            _cbfsConn.OnSetVolumeLabel += CBSetVolumeLabel;
            _cbfsConn.OnGetVolumeId += CBGetVolumeId;
            _cbfsConn.OnCreateFile += CBCreateFile;
            _cbfsConn.OnOpenFile += CBOpenFile;
            _cbfsConn.OnCloseFile += CBCloseFile;
            _cbfsConn.OnGetFileInfo += CBGetFileInfo;
            _cbfsConn.OnEnumerateDirectory += CBEnumerateDirectory;
            _cbfsConn.OnCloseDirectoryEnumeration += CBCloseDirectoryEnumeration;
            _cbfsConn.OnCanFileBeDeleted += CBCanFileBeDeleted;
            _cbfsConn.OnDeleteFile += CBDeleteFile;
            _cbfsConn.OnRenameOrMoveFile += CBRenameOrMoveFile;
            _cbfsConn.OnReadFile += CBReadFile;
            _cbfsConn.OnWriteFile += CBWriteFile;
            _cbfsConn.OnIsDirectoryEmpty += CBIsDirectoryEmpty;
        }

        #region CBFS Event Handlers

        /// <summary>
        /// Does nothing on mount.
        /// </summary>
        private void CBMount(object sender, CBFSMountEventArgs e)
        {
        }

        /// <summary>
        /// Does nothing on unmount.
        /// </summary>
        private void CBUnmount(object sender, CBFSUnmountEventArgs e)
        {
        }

        /// <summary>
        /// Reports the space of the disk that holds RootPath as this volume's size; if the query
        /// fails, both counts become 0.
        /// </summary>
        private void CBGetVolumeSize(object sender, CBFSGetVolumeSizeEventArgs e)
        {
            try
            {
                if (!DllMethods.GetDiskFreeSpaceEx(Configuration!.RootPath, out var FreeBytesAvailable, out var TotalNumberOfBytes, out var TotalNumberOfFreeBytes))
                {
                    FreeBytesAvailable = 0;
                    TotalNumberOfBytes = 0;
                    TotalNumberOfFreeBytes = 0;
                }
                // The driver counts in sectors of the 512 bytes set in SetupCBFS
                e.TotalSectors = (long)(TotalNumberOfBytes / CbFlags.SECTOR_SIZE);
                // Integer division drops any partial sector, e.g. 1,000,000 free bytes give 1953
                // available sectors.
                e.AvailableSectors = (long)(FreeBytesAvailable / CbFlags.SECTOR_SIZE);
            }
            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
            }
        }

        /// <summary>
        /// Fixed label; CBSetVolumeLabel ignores changes, so every query returns this value.
        /// </summary>
        private static void CBGetVolumeLabel(object sender, CBFSGetVolumeLabelEventArgs e)
        {
            e.Buffer = "AFDRIVE";
        }

        private static void CBSetVolumeLabel(object sender, CBFSSetVolumeLabelEventArgs e)
        {
        }

        /// <summary>
        /// Fixed serial number, the same on every mount.
        /// </summary>
        private static void CBGetVolumeId(object sender, CBFSGetVolumeIdEventArgs e)
        {
            e.VolumeId = 0x32655779;
        }

        /// <summary>
        /// Applies the descriptor to the backing path, formed by plain concatenation of RootPath
        /// and the driver's path; on failure the Win32 error becomes the result.
        /// </summary>
        private void CBSetFileSecurity(object sender, CBFSSetFileSecurityEventArgs e)
        {
            if (!DllMethods.SetFileSecurity(Configuration!.RootPath + e.FileName, (uint)e.SecurityInformation, e.SecurityDescriptor))
            {
                e.ResultCode = Marshal.GetLastWin32Error();
            }
        }

        /// <summary>
        /// Answers security queries from the backing files with the SACL bit removed, e.g. a
        /// request for owner plus SACL (0x9) asks only for owner (0x1); a request for the SACL
        /// alone returns an empty descriptor with success.
        /// </summary>
        private void CBGetFileSecurity(object sender, CBFSGetFileSecurityEventArgs e)
        {
            e.DescriptorLength = 0;
            uint SACL_SECURITY_INFORMATION = 0x00000008;

            var RequestedOperation = (uint)e.SecurityInformation;
            RequestedOperation &= ~SACL_SECURITY_INFORMATION;

            if (RequestedOperation == 0)
                return;

            try
            {
                var UpperFileName = e.FileName.ToUpper();
                uint LengthNeeded = 0;
                // Recycle-bin paths are answered from drive C: instead of RootPath.
                if (UpperFileName.Contains("$RECYCLE.BIN") || UpperFileName.Contains("RECYCLER"))
                {
                    if (!DllMethods.GetFileSecurity("C:" + e.FileName, RequestedOperation, e.SecurityDescriptor, (uint)e.BufferLength, ref LengthNeeded))
                    {
                        e.ResultCode = Marshal.GetLastWin32Error();
                    }
                }
                else if (!DllMethods.GetFileSecurity(Configuration!.RootPath + e.FileName, RequestedOperation, e.SecurityDescriptor, (uint)e.BufferLength, ref LengthNeeded))
                {
                    e.ResultCode = Marshal.GetLastWin32Error();
                }
                // LengthNeeded is passed back even on failure, so when the buffer is too small the
                // driver learns how large a buffer to supply.
                e.DescriptorLength = (int)LengthNeeded;
            }

            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
            }
        }

        /// <summary>
        /// Refuses every create with 0x524, the code the other refusing handlers mark
        /// ERROR_NOT_SUPPORTED; only existing tree entries can be opened.
        /// </summary>
        private static void CBCreateFile(object sender, CBFSCreateFileEventArgs e)
        {
            e.ResultCode = 0x524;
        }

        /// <summary>
        /// Decides whether an open may proceed and, for files, fetches the content and stores a
        /// ContextWrapper behind e.FileContext as a GCHandle, which CBReadFile reads through and
        /// CBCloseFile frees. Folders get no context; files get a routed handle, a plain FileStream
        /// or a decrypting stream. Any exception becomes a result code instead of escaping into the
        /// driver.
        /// </summary>
        private void CBOpenFile(object sender, CBFSOpenFileEventArgs e)
        {
            // The fresh wrapper is used only on a first open; the reuse branch replaces it with
            // the stored one.
            var ctw = new ContextWrapper();
            try
            {
                // A non-zero FileContext means the file already has an open handle, so the
                // existing context is reused instead of fetching and opening the content again,
                // after the same access check as a first open.
                if (e.FileContext != nint.Zero)
                {
                    // Manifest files skip the PID check, so every process may open them.
                    if (!IsManifestFile(e.FileName) && !ValidateProcessAccess(e.HandleInfo))
                    {
                        LogRejectedAccess(e.HandleInfo, e.FileName);
                        e.ResultCode = (int)SystemErrorCode.ERROR_ACCESS_DENIED;
                        return;
                    }
                    // Open Handles to Files which are already opened extend the lifetime of the handle
                    ctw = (ContextWrapper)GCHandle.FromIntPtr(e.FileContext)!.Target!;
                    if (ctw is not null)
                    {
                        // Every extra open, routed or not, must raise the counter, because
                        // CBCloseFile frees the GCHandle and closes the shared stream only when
                        // OpenCount reaches 1.
                        ctw.IncrementCounter();
                    }
                    return;
                }

                // First stept is to find the node
                var node = RootNode.FindNode(e.FileName);

                #region check if the file exists
                if (node == null)
                {
                    e.ResultCode = (int)SystemErrorCode.ERROR_FILE_NOT_FOUND;
                    return;
                }

                #endregion

                #region check folder access
                if (node is FolderNode)
                {
                    // Folder opens succeed without a context. Paths up to two levels, e.g. "\A\B"
                    // at depth 2, open for every process, while "\A\B\C" at depth 3 needs a
                    // granted PID.
                    if (GetPathDepth(e.FileName) <= 2 || ValidateProcessAccess(e.HandleInfo))
                    {
                        e.ResultCode = 0;
                        return;
                    }
                    else
                    {
                        LogRejectedAccess(e.HandleInfo, e.FileName);
                        e.ResultCode = (int)SystemErrorCode.ERROR_ACCESS_DENIED;
                        return;
                    }
                }
                #endregion
                #region check file access
                else if (!IsManifestFile(e.FileName) && !ValidateProcessAccess(e.HandleInfo))
                {
                    LogRejectedAccess(e.HandleInfo, e.FileName);
                    e.ResultCode = (int)SystemErrorCode.ERROR_ACCESS_DENIED;
                    return;
                }
                else
                {
                    // The throw is reached only when the node is neither a FolderNode nor a
                    // FileNode.
                    var fileNode = node as FileNode ?? throw new ArgumentNullException("node is not a FileNode");

                    string RequestedFile;
                    try
                    {
                        // AssureFileAsync at High priority yields a local path for the content.
                        // Task.Run keeps the await off any captured context, and GetResult blocks
                        // this driver thread until it completes, rethrowing the original exception
                        // rather than an AggregateException.
                        RequestedFile = Task.Run(async () => await _repository.AssureFileAsync(fileNode, DownloadPriority.High)
                            .ConfigureAwait(false)).GetAwaiter().GetResult();
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "VFS: Failed to assure file {FileName}", e.FileName);
                        e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
                        return;
                    }

                    // Open notifications go out only after the content is in place, and they carry
                    // the PID of the handle's creator.
                    fileNode.FileNodeAction?.Invoke(new FileNodeActionEventArgs(FileNodeAction.Open, _cbfsConn.GetHandleCreatorProcessId(e.HandleInfo)));

                    // Unencrypted files are first routed by the driver to the local file; if
                    // routing fails they fall back to a FileStream on the same path.
                    if (!fileNode.Encrypted)
                    {
                        // Limit concurrent RouteToFile overlapped I/O to prevent deadlocks
                        _routeToFileLimit.Wait();
                        try
                        {
                            Thread.Sleep(8); // Small delay to ensure file handle is ready <- Critical. without that Windows will hang on open
                            // A routed context keeps stream null, so CBReadFile returns zero bytes
                            // for it; the wrapper still needs a count and a handle so CBCloseFile
                            // can free it.
                            if (_cbfsConn.RouteToFile(e.FileInfo, RequestedFile, (int)CbfsRouteFlags.FileReadOnly))
                            {
                                ctw.RouteToFile = true;
                                ctw.IncrementCounter();
                                ctw.node = fileNode;
                                e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(ctw));
                                return;
                            }
                            else
                            {
                                Log.Error("VFS: RouteToFile failed for {FileName} -> {AbsolutePath}", e.FileName, RequestedFile);
                            }
                        }
                        finally
                        {
                            // Released in finally, so a throwing RouteToFile cannot block every
                            // later open behind the single-slot semaphore.
                            _routeToFileLimit.Release();
                        }

                        // Fallback: route failed, open file directly (skip decrypt, file isn't encrypted anyway)
                        try
                        {
                            // Opened read-only; CBReadFile seeks it to each requested position.
                            ctw.stream = File.OpenRead(RequestedFile);
                            ctw.IncrementCounter();
                            ctw.node = fileNode;
                            e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(ctw));
                            return;
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "VFS: Failed to open file {FileName} -> {AbsolutePath}", e.FileName, RequestedFile);
                            e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
                            return;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Encrypted files get their stream from ResolveFileAsync, and
                            // CBReadFile accepts it only if it is one of the two decryption stream
                            // types.
                            ctw.stream = Task.Run(async () => await _repository.ResolveFileAsync(fileNode)
                                .ConfigureAwait(false)).GetAwaiter().GetResult();
                        }
                        catch (Exception ex)
                        {
                            Log.Error(ex, "VFS: Failed to resolve file {FileName}", e.FileName);
                            e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
                            return;
                        }
                    }
                    // Shared tail of the encrypted path: one count, the node, and a new GCHandle
                    // that CBCloseFile frees on the last close.
                    ctw.IncrementCounter();
                    ctw.node = fileNode;
                    e.FileContext = GCHandle.ToIntPtr(GCHandle.Alloc(ctw));
                    return;
                }
                #endregion
            }
            catch (Exception ex) { e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex); Log.Error(ex, "OpenFile: {0}", ex.Message); return; }
        }

        /// <summary>
        /// When OpenCount is 1, closes the stream and frees the GCHandle; otherwise it only lowers
        /// the counter, so each open that CBOpenFile counted must be matched by one close. A routed
        /// context has no stream, so only its handle is freed.
        /// </summary>
        private static void CBCloseFile(object sender, CBFSCloseFileEventArgs e)
        {
            try
            {
                if (e.FileContext != nint.Zero)
                {
                    var ctw = (ContextWrapper)GCHandle.FromIntPtr(e.FileContext).Target ?? throw new ArgumentNullException();
                    if (ctw == null)
                    {
                        return;
                    }
                    else
                    {
                        if (ctw.OpenCount == 1)
                        {
                            if (ctw.stream != null) ctw.stream.Close();
                            GCHandle.FromIntPtr(e.FileContext).Free();
                        }
                        else
                        {
                            ctw.DecrementCounter();
                        }
                    }
                }

            }
            catch (Exception ex) { e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex); }
        }

        /// <summary>
        /// Serves metadata from the tree alone. Every entry gets DefaultDateTime for all three
        /// times; folders get the directory attribute 0x10 and size 0, and files get ARCHIVE plus
        /// READONLY (0x20 | 0x1), with size and allocation from GetTotalFileSize.
        /// </summary>
        private void CBGetFileInfo(object sender, CBFSGetFileInfoEventArgs e)
        {
            try
            {
                var node = RootNode.FindNode(e.FileName);

                if (node == null)
                {
                    e.FileExists = false;
                    e.ResultCode = (int)SystemErrorCode.ERROR_PATH_NOT_FOUND;
                    return;
                }
                else
                {
                    e.FileExists = true;

                    e.CreationTime = DefaultDateTime;
                    e.LastAccessTime = DefaultDateTime;
                    e.LastWriteTime = DefaultDateTime;

                    if (node is FolderNode)
                    {
                        e.Size = 0;
                        e.Attributes = 0x00000010;
                    }

                    else if (node is FileNode)
                    {
                        var fileNode = node as FileNode ?? throw new ArgumentNullException();
                        e.Size = node.GetTotalFileSize();
                        e.Attributes = 0x00000020 | 0x00000001;
                        e.AllocationSize = e.Size;
                        // The file ID is the node's GetHashCode, the same value
                        // CBEnumerateDirectory reports for this node.
                        e.FileId = fileNode.GetHashCode();
                    }
                }
            }
            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
                Log.Error(ex, "GetFileInfo: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Returns one entry per call and keeps a DirectoryEnumerationContext behind
        /// e.EnumerationContext between calls. The context is allocated on the first call and freed
        /// on Restart, when the listing runs out, or in CBCloseDirectoryEnumeration.
        /// </summary>
        private void CBEnumerateDirectory(object sender, CBFSEnumerateDirectoryEventArgs e)
        {
            var (topFolder, subFolder) = FileProcessor.SeperateTopLevelFolder(e.DirectoryName);
            try
            {
                // Restart drops the old position by freeing its handle and zeroing the context, so
                // the block below starts a fresh listing.
                if (e.Restart && e.EnumerationContext != nint.Zero)
                {
                    var eh = GCHandle.FromIntPtr(e.EnumerationContext);
                    if (eh.IsAllocated) eh.Free();
                    e.EnumerationContext = nint.Zero;
                }

                DirectoryEnumerationContext dectx;
                FileSystemNodeBase? fileInfo;

                if (e.EnumerationContext.Equals(nint.Zero))
                {
                    // Only the match-all mask is handled; any other mask throws, and the catch
                    // turns that into a result code.
                    if (e.Mask != "*")
                        throw new NotImplementedException("Mask not supported");

                    // An empty top-level part starts the listing at RootNode without a lookup.
                    if (topFolder == string.Empty)
                    {
                        dectx = new DirectoryEnumerationContext(RootNode, e.DirectoryName);
                    }
                    else
                    {
                        var node = RootNode.FindNode(e.DirectoryName);
                        if (node == null)
                        {
                            e.ResultCode = (int)SystemErrorCode.ERROR_PATH_NOT_FOUND;
                            return;
                        }

                        // A path that names a file cannot be listed.
                        if (node is not FolderNode)
                        {
                            e.ResultCode = (int)SystemErrorCode.ERROR_INVALID_FUNCTION;
                            return;
                        }

                        dectx = new DirectoryEnumerationContext((FolderNode)node, e.DirectoryName);
                    }
                    // The handle keeps the context alive between driver calls, which see only its
                    // address.
                    var eh = GCHandle.Alloc(dectx);
                    e.EnumerationContext = GCHandle.ToIntPtr(eh);
                }
                else
                {
                    dectx = (DirectoryEnumerationContext)GCHandle.FromIntPtr(e.EnumerationContext).Target! ?? throw new ArgumentNullException();
                }
                e.FileFound = false;
                // Each GetNextFileInfo result is stored in FileFound; "." and ".." are skipped,
                // and the loop stops at the first real entry or at the end.
                while (e.FileFound = dectx.GetNextFileInfo(out fileInfo))
                {
                    // A found flag with no node ends the listing with PATH_NOT_FOUND and releases
                    // the context.
                    if (fileInfo == null)
                    {
                        e.ResultCode = (int)SystemErrorCode.ERROR_PATH_NOT_FOUND;
                        if (e.EnumerationContext != nint.Zero)
                        {
                            var eh = GCHandle.FromIntPtr(e.EnumerationContext);
                            if (eh.IsAllocated) eh.Free();
                            e.EnumerationContext = nint.Zero;
                        }
                        return;
                    }

                    if (fileInfo!.Name == "." || fileInfo!.Name == "..") continue;
                    else break;
                }

                if (e.FileFound)
                {
                    if (fileInfo == null)
                        throw new ArgumentNullException("fileInfo");

                    e.FileName = fileInfo.Name;
                    e.CreationTime = DefaultDateTime;
                    e.LastAccessTime = DefaultDateTime;
                    e.LastWriteTime = DefaultDateTime;

                    if (fileInfo is FolderNode)
                    {
                        e.Size = 0;
                        // 16 and 33 equal the 0x10 and 0x21 attributes that CBGetFileInfo reports,
                        // so a listing and a direct query agree.
                        e.Attributes = 16;
                    }
                    else if (fileInfo is FileNode)
                    {
                        e.Attributes = 32 | 1;
                        e.Size = fileInfo.GetTotalFileSize();
                    }
                    else
                    {
                        throw new NotSupportedException("Unsupported node type: " + fileInfo.GetType().Name);
                    }
                    e.FileId = fileInfo.GetHashCode();
                }
                else
                {
                    // End of listing: the handle is freed here and the context zeroed, so
                    // CBCloseDirectoryEnumeration finds nothing left to free.
                    if (GCHandle.FromIntPtr(e.EnumerationContext).IsAllocated) GCHandle.FromIntPtr(e.EnumerationContext).Free();
                    e.EnumerationContext = nint.Zero;
                }
            }
            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
            }

        }

        /// <summary>
        /// Frees the handle only when a context is still set, and IsAllocated guards against a
        /// double free.
        /// </summary>
        private void CBCloseDirectoryEnumeration(object sender, CBFSCloseDirectoryEnumerationEventArgs e)
        {
            try
            {
                if (e.EnumerationContext != nint.Zero)
                {
                    var eh = GCHandle.FromIntPtr(e.EnumerationContext);
                    if (eh.IsAllocated) eh.Free();
                }
            }
            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
            }
        }

        /// <summary>
        /// Named streams are not supported, in line with UseAlternateDataStreams being off in
        /// SetupCBFS.
        /// </summary>
        private void CBCloseNamedStreamsEnumeration(object sender, CBFSCloseNamedStreamsEnumerationEventArgs e)
        {
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
        }

        /// <summary>
        /// Deletion is refused up front with CanBeDeleted false, matching CBDeleteFile.
        /// </summary>
        private static void CBCanFileBeDeleted(object sender, CBFSCanFileBeDeletedEventArgs e)
        {
            e.CanBeDeleted = false;
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
        }

        private static void CBDeleteFile(object sender, CBFSDeleteFileEventArgs e)
        {
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
        }

        private static void CBRenameOrMoveFile(object sender, CBFSRenameOrMoveFileEventArgs e)
        {
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
        }

        /// <summary>
        /// Copies data from the context's stream into the driver's buffer, starting at e.Position;
        /// contexts without a stream report 0 bytes.
        /// </summary>
        private void CBReadFile(object sender, CBFSReadFileEventArgs e)
        {
            try
            {
                var ctw = (ContextWrapper)GCHandle.FromIntPtr(e.FileContext).Target ?? throw new ArgumentNullException();

                if (ctw == null)
                    throw new ArgumentNullException("ctw");

                if (ctw.stream != null)
                {
                    if (ctw.stream is FileStream)// Normal File Read
                    {
                        var fs = (FileStream)ctw.stream;
                        if (fs.SafeFileHandle.IsInvalid)
                        {
                            e.ResultCode = Marshal.GetLastWin32Error();
                            return;
                        }

                        // The request is capped at int.MaxValue so the int counters in the loop
                        // cannot overflow.
                        var BytesToRead = (int)(e.BytesToRead > int.MaxValue ? int.MaxValue : e.BytesToRead);
                        // CBFS gives an absolute position for each read, so the shared stream is
                        // seeked every time and no position is kept between calls. Reads of one
                        // context take turns, so a seek and its read are not split by another.
                        lock (ctw)
                        {
                            fs.Seek(e.Position, SeekOrigin.Begin);
                            // The scratch buffer holds at most BUFFER_SIZE bytes, so larger
                            // requests loop, e.g. a request of 2.5 buffers takes three reads, the
                            // last for half a buffer, each copied to e.Buffer plus the bytes
                            // already written.
                            var buffer = new byte[Math.Min(CbFlags.BUFFER_SIZE, BytesToRead)];
                            int totalBytesRead = 0;
                            while (BytesToRead > 0)
                            {
                                int readSize = Math.Min(BytesToRead, buffer.Length);
                                int bytesRead = fs.Read(buffer, 0, readSize);
                                // A zero-byte read means end of data, so a read past the end
                                // returns a short count instead of an error.
                                if (bytesRead <= 0) break;
                                Marshal.Copy(buffer, 0, new IntPtr(e.Buffer + totalBytesRead), bytesRead);
                                BytesToRead -= bytesRead;
                                totalBytesRead += bytesRead;
                            }
                            // The scratch copy is zeroed before it is dropped, so file content
                            // does not remain in the released array.
                            Array.Clear(buffer);
                            e.BytesRead = totalBytesRead;
                        }
                        return;
                    }
                    else if (ctw.stream is OnDemandDecryptionStreamNI || ctw.stream is OnDemandDecryptionStream)// Using Stream friend method
                    {
                        var BytesToRead = (int)(e.BytesToRead > int.MaxValue ? int.MaxValue : e.BytesToRead);
                        try
                        {
                            // A position past the data read so far makes Seek throw
                            // ArgumentOutOfRangeException, which is reported below as end of file.
                            // Reads of one context take turns on the shared stream.
                            lock (ctw)
                            {
                                ctw.stream!.Seek(e.Position, SeekOrigin.Begin);
                                var buffer = new byte[Math.Min(CbFlags.BUFFER_SIZE, BytesToRead)];
                                int totalBytesRead = 0;
                                while (BytesToRead > 0)
                                {
                                    int readSize = Math.Min(BytesToRead, buffer.Length);
                                    int bytesRead = ctw.stream!.Read(buffer, 0, readSize);
                                    if (bytesRead <= 0) break;
                                    Marshal.Copy(buffer, 0, new IntPtr(e.Buffer + totalBytesRead), bytesRead);
                                    BytesToRead -= bytesRead;
                                    totalBytesRead += bytesRead;
                                }
                                Array.Clear(buffer);
                                e.BytesRead = totalBytesRead;
                            }
                        }
                        catch (ArgumentOutOfRangeException)
                        {
                            // This can happen when the Read Function is called with a Position that is out of range
                            // or when an application tries to read a partially downloaded file.
                            Log.Warning("Seek position out of range in {filename}, requested position: {position}, stream length: {length}",
                                e.FileName,
                                e.Position,
                                ctw.stream.Length);
                            // Reported as end of file with no data, so the caller sees EOF rather
                            // than a failure.
                            e.BytesRead = 0;
                            e.ResultCode = (int)SystemErrorCode.ERROR_HANDLE_EOF;
                        }
                        return;
                    }
                    else
                        throw new ArgumentException("Stream is not a FileStream or OnDemandDecryptionStreamNI: " + ctw.stream.GetType().Name);

                }
                else
                {
                    // Routed contexts keep no stream, so nothing is copied here.
                    e.BytesRead = 0;
                    return;
                }
            }
            catch (Exception ex)
            {
                e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex);
                Log.Error(ex, "ReadFile: {0}", ex.Message);
                return;
            }
        }


        /// <summary>
        /// Every write is refused with ACCESS_DENIED, keeping the drive read-only.
        /// </summary>
        private void CBWriteFile(object sender, CBFSWriteFileEventArgs e)
        {
            e.ResultCode = (int)SystemErrorCode.ERROR_ACCESS_DENIED;
        }

        /// <summary>
        /// Sets nothing, so the driver receives the event arguments' default answer.
        /// </summary>
        private void CBIsDirectoryEmpty(object sender, CBFSIsDirectoryEmptyEventArgs e)
        {
        }

        /// <summary>
        /// Maps a file ID back to a path: it opens RootPath as a directory, opens the file by its
        /// 64-bit ID relative to that handle with NtOpenFile, and reads the name from the handle.
        /// Every handle and unmanaged block is released in finally, whether or not a step failed.
        /// </summary>
        private void CBGetFileNameByFileId(object sender, CBFSGetFileNameByFileIdEventArgs e)
        {
            SafeFileHandle? VolumeHandle = null;
            SafeFileHandle? FileHandle = null;
            nint FileIdPointer = 0;
            nint ObjectNamePointer = 0;
            nint BufferPointer = 0;

            try
            {
                VolumeHandle = DllMethods.CreateFile(Configuration!.RootPath,
                    0,
                    FileShare.Read | FileShare.Write | FileShare.Delete,
                    IntPtr.Zero,
                    FileMode.Open,
                    CbFlags.FILE_FLAG_BACKUP_SEMANTICS, // necessary to receive a Handle to a Folder
                    IntPtr.Zero);

                if (VolumeHandle!.IsInvalid)
                    throw new IOException("Could not open file stream.", new Win32Exception(Marshal.GetLastWin32Error()));

                // The UNICODE_STRING buffer holds the raw 8-byte file ID rather than text, which
                // is how NtOpenFile takes an ID when FILE_OPEN_BY_FILE_ID is set.
                FileIdPointer = Marshal.AllocHGlobal(Marshal.SizeOf(e.FileId));
                Marshal.WriteInt64(FileIdPointer, e.FileId);

                int FileIdSize = 8;

                var ObjectName = new DllMethods.UNICODE_STRING();
                ObjectName.MaximumLength = (ushort)FileIdSize;
                ObjectName.Length = (ushort)FileIdSize;
                ObjectName.Buffer = FileIdPointer;

                ObjectNamePointer = Marshal.AllocHGlobal(Marshal.SizeOf(ObjectName));
                Marshal.StructureToPtr(ObjectName, ObjectNamePointer, false);

                var Attributes = new DllMethods.OBJECT_ATTRIBUTES();
                Attributes.Length = (uint)Marshal.SizeOf(Attributes);
                Attributes.ObjectName = ObjectNamePointer;
                // The directory handle is the root the ID is resolved against, so it stays open
                // until the finally block.
                Attributes.RootDirectory = VolumeHandle.DangerousGetHandle();
                Attributes.Attributes = 0;
                Attributes.SecurityDescriptor = 0;
                Attributes.SecurityQualityOfService = 0;

                var NTStatusIoStatusBlock = new DllMethods.IO_STATUS_BLOCK();
                var NTStatus = DllMethods.NtOpenFile(out FileHandle,
                    CbFlags.GENERIC_READ,
                    ref Attributes,
                    ref NTStatusIoStatusBlock,
                    FileShare.ReadWrite,
                    0x00002000); // FILE_OPEN_BY_FILE_ID

                // A non-zero NTSTATUS is converted to a Win32 code, so the catch reports a Win32
                // error.
                if (NTStatus != 0)
                    throw new Win32Exception((int)DllMethods.LsaNtStatusToWinError(NTStatus));

                // Allocate buffer for FILE_NAME_INFO structure properly
                // FILE_NAME_INFO contains FileNameLength (4 bytes) + FileName (variable)
                uint InitialBufferSize = 512;
                // A name that does not fit in these 512 bytes makes the query fail, and the catch
                // reports that as the result.
                BufferPointer = Marshal.AllocHGlobal((int)InitialBufferSize);

                if (!DllMethods.GetFileInformationByHandleEx(FileHandle, 2u /* FileNameInfo */, BufferPointer, InitialBufferSize))
                    throw new Win32Exception(Marshal.GetLastWin32Error());

                // Read the FileNameLength from the first 4 bytes
                int FileNameLength = Marshal.ReadInt32(BufferPointer);

                // Get the filename from the offset after FileNameLength
                IntPtr FileNamePtr = new IntPtr(BufferPointer.ToInt64() + 4);
                // FileNameLength counts bytes and UTF-16 uses two per character, so 24 bytes give
                // 12 characters. The name comes back without a drive letter, so the next step cuts
                // the length of RootPath minus its two-character drive prefix, e.g. RootPath
                // "C:\data" (7 characters) and name "\data\x\f.bin" give "\x\f.bin".
                e.FilePath = Marshal.PtrToStringUni(FileNamePtr, FileNameLength / 2);

                // Volume prefix X: (2 characters) removed from the Result
                e.FilePath = e.FilePath.Substring(Configuration.RootPath.Length - "X:".Length);
            }
            catch (Exception ex) { e.ResultCode = CbfsHelpers.ExceptionToErrorCode(ex); }
            finally
            {
                // Each resource is checked before release, so one that was never created when an
                // exception hit is skipped.
                if (VolumeHandle != null)
                    VolumeHandle.Close();

                if (FileHandle != null)
                    FileHandle.Close();

                if (FileIdPointer != 0)
                    Marshal.FreeHGlobal(FileIdPointer);

                if (ObjectNamePointer != 0)
                    Marshal.FreeHGlobal(ObjectNamePointer);

                if (BufferPointer != 0)
                    Marshal.FreeHGlobal(BufferPointer);
            }
        }

        /// <summary>
        /// Hard links are not supported, and each refusal is also logged as an error.
        /// </summary>
        private static void CBEnumerateHardLinks(object sender, CBFSEnumerateHardLinksEventArgs e)
        {
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
            Log.Error("CBEnumerateHardLinks: {0} - {1}", e.FileName, e.ResultCode);
        }

        private static void CBCloseHardLinksEnumeration(object sender, CBFSCloseHardLinksEnumerationEventArgs e)
        {

            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
            Log.Error("CBCloseHardLinksEnumeration: {0} - {1}", e.FileName, e.ResultCode);
        }

        private static void CBCreateHardLink(object sender, CBFSCreateHardLinkEventArgs e)
        {
            e.ResultCode = 0x524; // ERROR_NOT_SUPPORTED
            Log.Error("CBCreateHardLink: {0} - {1}", e.FileName, e.ResultCode);
        }

        /// <summary>
        /// Control requests are answered with INVALID_FUNCTION and are not passed on.
        /// </summary>
        private static void CBFsctl(object sender, CBFSFsctlEventArgs e)
        {
            e.ResultCode = (int)SystemErrorCode.ERROR_INVALID_FUNCTION; // Filesystem control operations not supported
        }

        /// <summary>
        /// The reparse point events here and below set nothing and return the default result.
        /// </summary>
        private static void CBSetReparsePoint(object sender, CBFSSetReparsePointEventArgs e)
        {
        }
        #endregion
        private static void CBGetReparsePoint(object sender, CBFSGetReparsePointEventArgs e)
        {
        }

        private static void CBDeleteReparsePoint(object sender, CBFSDeleteReparsePointEventArgs e)
        {
        }

        private static void CBEjectStorage(object Sender, CBFSEjectedEventArgs e)
        {
        }

        #region Utility Functions


        /// <summary>
        /// Builds the 64-bit file index from its two 32-bit halves, e.g. high 1 and low 5 give (1
        /// &lt;&lt; 32) | 5 = 4294967301; it returns 0 when the path cannot be opened or queried.
        /// The flags allow directories and open a reparse point itself rather than its target.
        /// </summary>
        private static long GetFileId(string Path)
        {
            long fileIndex = 0;

            SafeFileHandle handle = DllMethods.CreateFile(Path,
                CbFlags.READ_CONTROL,
                FileShare.None,
                nint.Zero,
                FileMode.Open,
                CbFlags.FILE_FLAG_BACKUP_SEMANTICS | CbFlags.FILE_FLAG_OPEN_REPARSE_POINT,
                nint.Zero);

            if (!handle.IsInvalid)
            {
                if (DllMethods.GetFileInformationByHandle(handle, out DllMethods.BY_HANDLE_FILE_INFORMATION Info))
                {
                    fileIndex = Info.nFileIndexHigh;
                    fileIndex <<= 32;
                    fileIndex |= Info.nFileIndexLow;
                }

                handle.Close();
            }

            return fileIndex;
        }

        /// <summary>
        /// Creates a missing folder mounting point and requires an existing plain folder to be
        /// empty; a folder that is already a reparse point is accepted as it is.
        /// </summary>
        private void AddMountingPoint(string mp)
        {
            try
            {
                // A drive letter such as "Q:" becomes a new drive, so no folder is made or checked for it.
                if (mp.Length > 2 && !Directory.Exists(mp))
                    Directory.CreateDirectory(mp);

                var info = new DirectoryInfo(mp);
                if (mp.Length > 2 && (info.Attributes & FileAttributes.ReparsePoint) == 0) // If mounting point is not already a reparse point, it must be empty
                    if (Directory.GetFileSystemEntries(mp).Length > 0)
                        throw new Exception("Mounting point is not empty");
                _cbfsConn.AddMountingPoint(mp, 0x00020000, 0);
            }
            catch (CBFSConnectException ex)
            {
                // Only CBFS errors are logged and rethrown here. The non-empty check throws a
                // plain Exception, which passes both this catch and Mount's, so it leaves Mount as
                // an exception instead of an error code.
                Log.Error(ex, "Error: " + ex.Message);
                throw;
            }
        }


        ///<summary>Checks if the path is a manifest file</summary>
        private static bool IsManifestFile(string fileName)
        {
            // Case-insensitive and anchored on the backslash, so "\A\Manifest.JSON" matches but
            // "\A\oldmanifest.json" does not.
            return fileName.EndsWith("\\manifest.json", StringComparison.OrdinalIgnoreCase);
        }
        // Checks if the Permission Right "file_write_attributes" is the only permission the process has requested
        private static bool isWriteRightForAttrRequested(CBFileAccess access)
        {
            // True when write_attributes is requested without add_file, add_subdirectory or
            // write_ea, e.g. write_attributes plus read_data still counts.
            var writeRight = CBFileAccess.file_add_file | CBFileAccess.file_add_subdirectory |
                CBFileAccess.file_write_ea;

            return ((access & writeRight) == 0 && (access & CBFileAccess.file_write_attributes) != 0);
        }

        // Checks if the Permission Right "file_read_attributes" or "Delete" is the only permission the process has requested
        private static bool isReadRightForAttrOrDeleteRequested(CBFileAccess access)
        {
            // True when neither read_data nor read_ea is requested but Delete or read_attributes
            // is, e.g. Delete alone gives true, and Delete plus read_data gives false.
            var readRight = CBFileAccess.file_read_data | CBFileAccess.file_read_ea;
            var readAttrOrDelete = CBFileAccess.Delete | CBFileAccess.file_read_attributes;

            return ((access & readRight) == 0 && (access & readAttrOrDelete) != 0);
        }

        // Performance helper function to count path depth
        private static int GetPathDepth(string path)
        {
            // Counts backslashes and drops one for a trailing backslash: "\A\B" and "\A\B\" both
            // give 2, the root "\" gives 0, and an empty string gives 0.
            int depth = 0;
            foreach (char c in path)
                if (c == '\\') depth++;
            return (path.Length > 0 && path[path.Length - 1] == '\\') ? depth - 1 : depth;
        }

        #endregion

        /// <summary>
        /// Fixed timestamp reported as the creation, access and write time of every entry, so these
        /// times never change between queries.
        /// </summary>
        public static readonly DateTime DefaultDateTime = new DateTime(2025, 01, 01, 0, 0, 0);
    }
}
