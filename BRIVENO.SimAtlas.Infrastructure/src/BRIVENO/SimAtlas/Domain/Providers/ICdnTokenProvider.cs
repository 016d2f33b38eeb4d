using BRIVENO.SimAtlas.Domain.Models;

namespace BRIVENO.SimAtlas.Domain.Providers;

public interface ICdnTokenProvider
{
    Task<CdnToken> GetTokenAsync();
}
