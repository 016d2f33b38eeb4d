/*
 * Removes the CBFS driver that sits beside the running assembly, then overwrites and deletes the
 * stored authentication file and removes its folder if that folder is now empty.
 * PerformUninstallCleanup is the entry point. It sets up the global Serilog logger, runs the
 * driver step before the auth-file step, and closes the global log on every path. Each step
 * catches and logs its own failures, so a failed driver removal does not stop the auth file from
 * being deleted. The logger, CBFS helper and file system can be passed in, which lets tests
 * substitute fakes.
 */
using System;
using System.IO;
using BRIVENO.SimAtlas.Shared;
using System.IO.Abstractions;
using System.Security.Cryptography;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.Services
{
    public class UninstallService : IUninstallService
    {
        private readonly ILogger _logger;
        private readonly ICbfsHelpers _cbfsHelpers;
        private readonly IFileSystem _fileSystem;

        /// <summary>
        /// A null argument falls back to the global Serilog logger as it is at construction time, a
        /// new CbfsHelpers, or the real disk-backed file system.
        /// </summary>
        public UninstallService(
            ILogger? logger = null,
            ICbfsHelpers? cbfsHelpers = null,
            IFileSystem? fileSystem = null)
        {
            _logger = logger ?? Log.Logger;
            _cbfsHelpers = cbfsHelpers ?? new CbfsHelpers();
            _fileSystem = fileSystem ?? new FileSystem();
        }

        public void PerformUninstallCleanup()
        {
            // Runs outside the try, and any failure inside it is only written to the console, so
            // cleanup goes ahead either way.
            ConfigureLogging();

            try
            {
                _logger.Information("Starting SimAtlas uninstall cleanup");

                // Both steps catch their own exceptions, so the catch below is reached only by
                // failures outside them.
                UninstallCbfsDrivers();
                DeleteAuthFile();

                _logger.Information("SimAtlas uninstall cleanup completed successfully");
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "SimAtlas uninstall cleanup failed");
            }
            finally
            {
                // Flushes and disposes the global Serilog logger on every path, including after a
                // caught failure.
                Log.CloseAndFlush();
            }
        }

        /// <summary>
        /// Asks the CBFS helper to uninstall only when cbfs.cab exists at the resolved path. An
        /// empty or missing path is logged as already removed, not treated as an error.
        /// </summary>
        private void UninstallCbfsDrivers()
        {
            try
            {
                _logger.Information("Starting CBFS driver uninstallation");

                var driverPath = GetDriverPath();

                if (!string.IsNullOrEmpty(driverPath) && _fileSystem.File.Exists(driverPath))
                {
                    _logger.Information("Found CBFS driver file at: {DriverPath}", driverPath);

                    var result = _cbfsHelpers.UninstallDriver(driverPath);

                    // The helper's code is read three ways: 0 means a clean uninstall, a positive
                    // value means success with a possible reboot, and a negative value is logged
                    // without throwing.
                    if (result == 0)
                    {
                        _logger.Information("CBFS drivers uninstalled successfully");
                    }
                    else if (result > 0)
                    {
                        _logger.Information("CBFS drivers uninstalled successfully, reboot may be required");
                    }
                    else
                    {
                        _logger.Warning("CBFS driver uninstallation returned error code: {ErrorCode}", result);
                    }
                }
                else
                {
                    _logger.Warning("CBFS driver file not found at expected location: {DriverPath}",
                        driverPath ?? "null");
                    _logger.Information("Driver may have been already uninstalled or moved");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "CBFS driver uninstallation failed, but continuing with cleanup");
            }
        }

        /// <summary>
        /// Looks for cbfs.cab in the executing assembly's folder. It falls back to
        /// AppDomain.CurrentDomain.BaseDirectory when the location or its folder is empty or
        /// resolving throws. For example, C:\App\SimAtlas.dll gives C:\App\cbfs.cab.
        /// </summary>
        private string GetDriverPath()
        {
            try
            {
                var assemblyLocation = System.Reflection.Assembly.GetExecutingAssembly()?.Location;

                if (string.IsNullOrEmpty(assemblyLocation))
                {
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    _logger.Debug("Assembly location is null, using base directory: {BaseDir}", baseDirectory);
                    return _fileSystem.Path.Combine(baseDirectory, "cbfs.cab");
                }

                var assemblyDirectory = _fileSystem.Path.GetDirectoryName(assemblyLocation);

                if (string.IsNullOrEmpty(assemblyDirectory))
                {
                    var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                    _logger.Debug("Assembly directory is null, using base directory: {BaseDir}", baseDirectory);
                    return _fileSystem.Path.Combine(baseDirectory, "cbfs.cab");
                }

                var driverPath = _fileSystem.Path.Combine(assemblyDirectory, "cbfs.cab");
                _logger.Debug("CBFS driver path determined as: {DriverPath}", driverPath);
                return driverPath;
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Error determining CBFS driver path, falling back to base directory");
                return _fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cbfs.cab");
            }
        }

        /// <summary>
        /// The file is opened with FileShare.None so no other handle can use it during the wipe. It
        /// is then overwritten, truncated, closed and deleted, in that order.
        /// </summary>
        private void DeleteAuthFile()
        {
            try
            {
                _logger.Information("Starting authentication file deletion");

                var authPath = AppConstants.GetAuthFilePath();
                var directory = _fileSystem.Path.GetDirectoryName(authPath);

                _logger.Debug("Looking for authentication file at: {AuthPath}", authPath);

                // A missing file or folder is handled here rather than by the outer catch, so the
                // empty-folder check below still runs. Other errors, such as a sharing violation,
                // skip that check.
                try
                {
                    // Try to open the file for exclusive access to prevent other processes from using it
                    using (var fileStream = _fileSystem.File.Open(authPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        if (fileStream.Length > 0)
                        {
                            _logger.Information("Authentication file found, performing secure deletion");

                            // Overwrite the file with random data before deletion
                            var randomData = new byte[Math.Max(256, (int)fileStream.Length)];
                            // The buffer is never under 256 bytes. A 40-byte file gets 256 random
                            // bytes and grows before truncation, while a 10,000-byte file gets
                            // exactly 10,000.
                            using (var rng = RandomNumberGenerator.Create())
                            {
                                rng.GetBytes(randomData);
                            }

                            // Rewinding makes the random bytes cover the content from offset zero.
                            // Flush pushes them out before SetLength(0) empties the file.
                            fileStream.Seek(0, SeekOrigin.Begin);
                            fileStream.Write(randomData, 0, randomData.Length);
                            fileStream.Flush();
                            fileStream.SetLength(0); // Truncate the file

                            _logger.Information("Authentication file securely overwritten");
                        }
                        else
                        {
                            // An empty file skips the overwrite but is still deleted below.
                            _logger.Information("Authentication file exists but is empty");
                        }
                    }

                    // Now delete the file
                    _fileSystem.File.Delete(authPath);
                    _logger.Information("Authentication file securely deleted from: {AuthPath}", authPath);
                }
                catch (FileNotFoundException)
                {
                    _logger.Information("Authentication file not found - already deleted or never created");
                }
                catch (DirectoryNotFoundException)
                {
                    _logger.Information("Authentication directory not found - no cleanup needed");
                }

                // Try to remove the SimAtlas directory if it's empty
                try
                {
                    // Only an existing folder with no entries left is removed, and a failure here
                    // is logged at debug level only.
                    if (_fileSystem.Directory.Exists(directory) &&
                        _fileSystem.Directory.GetFileSystemEntries(directory).Length == 0)
                    {
                        _fileSystem.Directory.Delete(directory);
                        _logger.Information("Empty SimAtlas configuration directory removed: {SimAtlasPath}", directory);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Debug(ex, "Could not remove SimAtlas configuration directory (not empty or in use)");
                }
            }
            catch (Exception ex)
            {
                _logger.Warning(ex, "Authentication file deletion failed, but continuing with cleanup");
            }
        }

        private void ConfigureLogging()
        {
            try
            {
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .CreateLogger();
                
                Log.Information("=== SimAtlas Uninstall Process Started ===");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Failed to configure uninstall logging: {ex.Message}");
            }
        }
    }
}
