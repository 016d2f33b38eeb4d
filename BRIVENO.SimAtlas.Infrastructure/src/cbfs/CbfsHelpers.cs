using System.ComponentModel;
using System.IO;
using callback.CBFSConnect;
using Microsoft.Win32.SafeHandles;
using Serilog;

// ReSharper disable InconsistentNaming

namespace BRIVENO.SimAtlas.Infrastructure.cbfs;

/// <summary>
///     Provides helper methods for common path and Cbfs operations.
/// </summary>
/// <remarks>
///     This class contains static methods for path manipulation, identity retrieval, and Cbfs-related queries.
///     It is intended for internal use.
/// </remarks>
public static class CbfsHelpers
{
    /// <summary>
    ///     NT file name for quota index tables per https://technet.microsoft.com/en-us/library/cc780494(v=ws.10).aspx.
    /// </summary>
    private const string QUOTA_INDEX_FILE = @"\$Extend\$Quota:$Q:$INDEX_ALLOCATION";

    /// <summary>
    ///     Determines whether the specified file access flags include a request for write permissions.
    /// </summary>
    /// <param name="access">The file access flags to evaluate for write permission requests.</param>
    /// <returns>
    ///     true if the access flags include any of the following: file_add_file, file_add_subdirectory, file_write_ea, or
    ///     file_write_attributes; otherwise, false.
    /// </returns>
    private static bool isWriteRightRequested(CBFileAccess access)
    {
        // Any one of these bits counts as a write request. Bits outside the mask, such as read
        // rights, never do.
        const CBFileAccess write_mask = CBFileAccess.file_add_file |
                                        CBFileAccess.file_add_subdirectory |
                                        CBFileAccess.file_write_ea |
                                        CBFileAccess.file_write_attributes;

        return (access & write_mask) != 0;
    }


    /// <summary>
    /// Returns the 64-bit file index of the path, or 0 when the open or the query fails, so 0 means
    /// "unknown". The backup flag is needed to open directories, and the reparse flag makes a link
    /// report its own index instead of its target's.
    /// </summary>
    private static long GetFileId(string Path)
    {
        long fileIndex = 0;

        SafeFileHandle hFile;
        DllMethods.BY_HANDLE_FILE_INFORMATION lpFileInformation;

        hFile = DllMethods.CreateFile(
            Path,
            CbFlags.READ_CONTROL,
            FileShare.None,
            IntPtr.Zero,
            FileMode.Open,
            CbFlags.FILE_FLAG_BACKUP_SEMANTICS | CbFlags.FILE_FLAG_OPEN_REPARSE_POINT,
            IntPtr.Zero);
        if(!hFile.IsInvalid)
        {
            if(DllMethods.GetFileInformationByHandle(hFile, out lpFileInformation))
            {
                // Example: a high part of 0x1 and a low part of 0x2 give 0x0000000100000002.
                fileIndex = lpFileInformation.nFileIndexHigh;
                fileIndex = fileIndex << 32;
                fileIndex |= lpFileInformation.nFileIndexLow;
            }
            // The handle is closed whether or not the query succeeded.
            hFile.Close();
        }

        return fileIndex;
    }


    /// <summary>
    ///     Converts the specified exception into an appropriate Windows error code (DWORD).
    /// </summary>
    /// <param name="ex">The exception that occurred.</param>
    /// <returns>The Windows error code corresponding to the exception type.</returns>
    public static int ExceptionToErrorCode(Exception ex)
    {
        // Arms are tried in order, so specific types win over the Win32 arms. An IOException
        // without a Win32 inner exception falls through to ERROR_INTERNAL_ERROR.
        // OperationCanceledException also matches its subclasses.
        return ex switch
        {
            FileNotFoundException => (int)SystemErrorCode.ERROR_FILE_NOT_FOUND, //The system cannot find the file specified.
            DirectoryNotFoundException => (int)SystemErrorCode.ERROR_PATH_NOT_FOUND, //The system cannot find the path specified.
            DriveNotFoundException => (int)SystemErrorCode.ERROR_INVALID_DRIVE, //The system cannot find the drive specified.
            OperationCanceledException => (int)SystemErrorCode.ERROR_OPERATION_ABORTED, //Operation is aborted because a thread exit or an application request.
            UnauthorizedAccessException => (int)SystemErrorCode.ERROR_ACCESS_DENIED, //Access is denied.
            Win32Exception w32Ex => w32Ex.NativeErrorCode,
            IOException { InnerException: Win32Exception w32Ex1 } => w32Ex1.NativeErrorCode,
            _ => (int)SystemErrorCode.ERROR_INTERNAL_ERROR //An unexpected error has occurred.
        };
    }

    /// <summary>
    /// Returns 0 when the driver is not installed. Otherwise it returns the module version packed
    /// as four 16-bit parts, after logging the service state.
    /// </summary>
    public static long CheckDriverVersion()
    {
        var cbfs = new CBFS();
        cbfs.RuntimeLicense = CBConstants.RuntimeLicense;

        var status = cbfs.GetDriverStatus(CBConstants.Guid, 2);
        string statusString;
        switch (status)
        {
            case CBConstants.CBFS_DRIVER_CONTINUE_PENDING:
                statusString = "continue is pending";
                break;
            case CBConstants.CBFS_DRIVER_PAUSE_PENDING:
                statusString = "pause is pending";
                break;
            case CBConstants.CBFS_DRIVER_PAUSED:
                statusString = "is paused";
                break;
            case CBConstants.CBFS_DRIVER_RUNNING:
                statusString = "is running";
                break;
            case CBConstants.CBFS_DRIVER_START_PENDING:
                statusString = "is starting";
                break;
            case CBConstants.CBFS_DRIVER_STOP_PENDING:
                statusString = "is stopping";
                break;
            case CBConstants.CBFS_DRIVER_STOPPED:
                statusString = "is stopped";
                break;
            case CBConstants.CBFS_DRIVER_NOT_INSTALLED:
                return 0;
            default:
                statusString = "in undefined state";
                break;
        }

        var version = cbfs.GetModuleVersion(CBConstants.Guid, 2);

        // Example: 0x0018000200030004 is logged as 24.2.3.4.
        Log.Information($"Driver Status: (ver {version >> 48}.{((version >> 32) & 0xffff)}.{((version >> 16) & 0xffff)}.{(version & 0xffff)}) installed, service {statusString}");

        return version;
    }

    /// <summary>
    /// Same layout as CheckDriverVersion, most significant part first.
    /// </summary>
    public static string VersionLongToString(long version)
    {
        return $"{version >> 48}.{(version >> 32) & 0xffff}.{(version >> 16) & 0xffff}.{version & 0xffff}";
    }


    /// <summary>
    ///     Installs the CBFS driver from the specified path.
    /// </summary>
    /// <param name="driverPath">The path to the driver file. Must not be empty.</param>
    /// <returns>0 if installation completes successfully, non-zero value otherwise.</returns>
    /// <exception cref="ArgumentNullException">Thrown when <paramref name="driverPath" /> is empty.</exception>
    public static int InstallDriver(string driverPath)
    {
        var rebootNeeded = 0;

        var cbfs = new CBFS();
        cbfs.RuntimeLicense = CBConstants.RuntimeLicense;

        if(driverPath == "")
        {
            throw new ArgumentNullException(nameof(driverPath), "Driver path cannot be null or empty");
        }

        // check the file exists before installing
        if(!File.Exists(driverPath))
        {
            Log.Error("Driver file {0} does not exist", driverPath);
            // A missing file is reported as a nonzero code, not thrown.
            return CBConstants.ERROR_FILE_NOT_FOUND;
        }

        Log.Information("Installing the drivers from {0}", driverPath);
        try
        {
            // A nonzero reboot flag is only logged, and the method still returns 0.
            rebootNeeded = cbfs.Install(driverPath, CBConstants.Guid, null, 65538, 1);
        }
        catch(CBFSConnectException e)
        {
            // This code gets its own administrator-rights message, but the code is returned the
            // same way as any other failure.
            if(e.Code == (int)SystemErrorCode.ERROR_PRIVILEGE_NOT_HELD)
            {
                Log.Fatal("Error: Installation requires administrator rights. Run the app as administrator");
            }
            else
            {
                Log.Fatal("Error: Drivers are not installed, error code {1} ({0})", e.Message, e.Code);
            }

            return e.Code;
        }

        Log.Information("Drivers installed successfully");

        if(rebootNeeded != 0)
        {
            Log.Information("Reboot is required by the driver installation routine");
        }

        return 0;
    }

    /// <summary>
    ///     Uninstalls the CBFS driver from the system.
    /// </summary>
    /// <param name="driverPath">The path to the driver file. This parameter cannot be null or empty.</param>
    /// <returns>
    ///     The reboot flag returned by the uninstall routine (0 if no reboot is needed), or the error code if the
    ///     uninstall failed.
    /// </returns>
    public static int UninstallDriver(string driverPath)
    {
        var rebootNeeded = 0;

        var cbfs = new CBFS();
        cbfs.RuntimeLicense = CBConstants.RuntimeLicense;
        
        if(string.IsNullOrEmpty(driverPath))
        {
            throw new ArgumentNullException(nameof(driverPath), "Driver path cannot be null or empty");
        }

        // check the file exists for uninstall - if already uninstalled, return success
        if(!File.Exists(driverPath))
        {
            Log.Warning("Driver file {0} does not exist during uninstall", driverPath);
            // A missing file is treated as already uninstalled, so 0 is returned.
            return 0;
        }


        Log.Information("Uninstalling the drivers from {0}", driverPath);
        try
        {
            rebootNeeded = cbfs.Uninstall(driverPath, CBConstants.Guid, null, 0);
            
            Log.Information("CBFS drivers uninstalled successfully. Reboot required: {0}", rebootNeeded != 0);
            // The return value is the reboot flag, so a nonzero result here means a reboot is
            // needed, not a failure.
            return rebootNeeded;
        }
        catch(CBFSConnectException e)
        {
            if(e.Code == (int)SystemErrorCode.ERROR_PRIVILEGE_NOT_HELD)
            {
                Log.Error("Error: CBFS uninstall requires administrator rights");
            }
            else
            {
                Log.Error("Error: CBFS drivers uninstall failed, error code {1} ({0})", e.Message, e.Code);
            }

            return e.Code;
        }
    }

    /// <summary>
    /// Null or empty input is returned as given. "~" and "~/" map to the user profile, and "~/x"
    /// maps to x under it. Text with exactly two ';' is a network mount point, and text of the form
    /// "C:" is a drive letter; both give "" unless acceptMountingPoint is set. Relative paths are
    /// resolved against the current directory, and rooted paths come back unchanged.
    /// </summary>
    private static string ConvertRelativePathToAbsolute(string path, bool acceptMountingPoint = false)
    {
        string? RelativePath = null;

        // if we received a valid path
        if(!string.IsNullOrEmpty(path))
        {
            RelativePath = path;

            //check for a user mapped to the filesystem using the '~/' shorthand
            if(path.Equals("~") || path.StartsWith("~/"))
            {
                string? userPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                if(path.Equals("~") || path.Equals("~/"))
                {
                    //they just want the base user directory
                    return userPath;
                }

                //otherwise strip the '~/' from the string to get their request
                return Path.Combine(userPath, path.Substring(2));
            }

            //check if it is a network mounting point
            string netmount = "";
            // Example: "a;b;c" splits into 3 parts, so it counts. "a;b" splits into 2 parts, so it
            // does not.
            bool isNetPoint = path.Split(';').Length - 1 == 2; // contains exactly two ';'
            if(isNetPoint)
            {
                if(!acceptMountingPoint)
                {
                    Log.Information("The path '" + path + "' format cannot be a network mounting point");
                    return "";
                }

                // Splits at the first ';'. For "dir;x;y", RelativePath becomes "dir" and netmount
                // becomes ";x;y", keeping the separator.
                var lastSepIndex = path.IndexOf(';');
                if(lastSepIndex != path.Length - 1)
                {
                    RelativePath = path.Substring(0, lastSepIndex);
                    if(string.IsNullOrEmpty(RelativePath))
                    {
                        // A path starting with ';' has nothing before the separator and is
                        // returned as is.
                        return path;
                    }

                    netmount = path.Substring(lastSepIndex);
                }
            }

            // The test uses the part before the ';', so "C:;x;y" counts as a drive letter and the
            // whole path is returned.
            if(IsDriveLetter(RelativePath))
            {
                if(!acceptMountingPoint)
                {
                    Log.Information("The path '" + RelativePath + "' format cannot be a drive letter");
                    return "";
                }

                return path;
            }

            //check if it is a relative path and make it absolute if so
            if(!Path.IsPathRooted(RelativePath))
            {
                //not absolute so we use the local dir as 'root'
                RelativePath = Path.GetFullPath(RelativePath);
                // Example: "dir;x;y" with a current directory of C:\work gives "C:\work\dir;x;y".
                return RelativePath + netmount;
            }
        }

        return path;
    }

    /// <summary>
    /// True only for exactly two characters, a letter followed by ':'. "C:\" and "C" are false.
    /// </summary>
    private static bool IsDriveLetter(string path)
    {
        if(string.IsNullOrEmpty(path))
        {
            return false;
        }

        if(char.IsLetter(path[0]) && path.Length == 2 && path[1] == ':')
        {
            return true; // this is a driver letter
        }

        return false;
    }
}
