using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Providers;
using BRIVENO.SimAtlas.Infrastructure.supabase;

namespace BRIVENO.SimAtlas.Infrastructure;

public class SupabaseCndTokenProvider : ICdnTokenProvider, IDisposable
{
    private readonly ISupabaseService _supabaseService;
    private readonly Timer _refreshTimer;
    private CdnToken _token = new CdnToken();
    private readonly TimeSpan _checkInterval = TimeSpan.FromMinutes(1);
    private readonly SemaphoreSlim _tokenSemaphore = new(1, 1);

    public SupabaseCndTokenProvider(ISupabaseService supabaseService)
    {
        _supabaseService = supabaseService;

        // The first check runs one minute after construction, then every minute, and refreshes
        // when under five minutes remain.
        // A failed refresh is left to the next check: thrown from this callback, it would end the
        // process.
        _refreshTimer = new Timer(async _ =>
        {
            try
            {
                await RefreshTokenIfNeededAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "CDN token refresh failed");
            }
        }, null, _checkInterval, _checkInterval);
    }

    private async Task RefreshTokenIfNeededAsync()
    {
        if (_token.ExpiresIn < TimeSpan.FromMinutes(5) || !_token.IsValid)
        {
            await GetTokenAsync();
        }
    }

    /// <summary>
    /// Callers get the cached token while over five minutes remain; otherwise the locked check
    /// refreshes it.
    /// </summary>
    public async Task<CdnToken> GetTokenAsync()
    {
        // Fast path: check if refresh needed
        if (_token.IsValid && _token.ExpiresIn > TimeSpan.FromMinutes(5))
            return _token;

        await _tokenSemaphore.WaitAsync();
        try
        {
            // Double-check after acquiring lock
            if (_token.IsValid && _token.ExpiresIn > TimeSpan.FromMinutes(5))
                return _token;

            _token = await _supabaseService.DownloadCdnToken();
            return _token;
        }
        catch (UnauthorizedAccessException)
        {
            // The cached token is left unchanged; this caller gets an empty token expiring at
            // DateTime.MinValue.
            return new CdnToken("", DateTime.MinValue);
        }
        finally
        {
            _tokenSemaphore.Release();
        }
    }

    public void Dispose()
    {
        _refreshTimer?.Dispose();
        _tokenSemaphore?.Dispose();
    }
}
