using BRIVENO.SimAtlas.Infrastructure.security;

namespace BRIVENO.SimAtlas.Application.Services;

public interface IAesKeyService
{
    Task<SecureByteArray> GetKeyForPackageAsync(string packageId);
    Task DownloadKeyForReleaseAsync(HashSet<string> packages);
    void ClearKeys();
}
