/*
 * Resolves the application's data folders: the root is the given path or a SimAtlas folder under
 * the ApplicationData special folder, and the mount and ConfigCache paths are derived from it on
 * each access. ClearConfigCacheAsync empties the config cache on a worker thread.
 */
using System;
using System.Threading.Tasks;
using BRIVENO.SimAtlas.Application.Services;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

public class AppEnvironmentService : IAppEnvironmentService
{
    public string RootPath { get; }
    
    /// <summary>
    /// Only computes the path; nothing here creates the directory on disk.
    /// </summary>
    public string MountPath => Path.Combine(RootPath, "mount");
    
    public string ConfigCachePath => Path.Combine(RootPath, "ConfigCache");
    
    public AppEnvironmentService(string? customRootPath = null)
    {
        RootPath = customRootPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SimAtlas");
    }
    
    public async Task ClearConfigCacheAsync()
    {
        try
        {
            if (Directory.Exists(ConfigCachePath))
            {
                Log.Information("Clearing config cache directory: {ConfigCachePath}", ConfigCachePath);
                
                // Deleting and then recreating leaves an empty folder at the same path. The
                // blocking file work runs via Task.Run, and any failure, such as a locked file, is
                // logged and rethrown.
                await Task.Run(() =>
                {
                    Directory.Delete(ConfigCachePath, recursive: true);
                    Directory.CreateDirectory(ConfigCachePath);
                });
                
                Log.Information("Config cache cleared successfully");
            }
            else
            {
                Log.Debug("Config cache directory does not exist: {ConfigCachePath}", ConfigCachePath);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to clear config cache directory: {ConfigCachePath}", ConfigCachePath);
            throw;
        }
    }
}
