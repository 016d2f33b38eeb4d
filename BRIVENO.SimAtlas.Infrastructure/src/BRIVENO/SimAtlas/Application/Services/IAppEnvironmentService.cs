namespace BRIVENO.SimAtlas.Application.Services;

public interface IAppEnvironmentService
{
    string RootPath { get; }
    string MountPath { get; }
    string ConfigCachePath { get; }
    Task ClearConfigCacheAsync();
}
