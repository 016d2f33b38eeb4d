using Supabase.Gotrue;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.Server;
using Supabase.Gotrue.Interfaces;
using BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;

namespace BRIVENO.SimAtlas.Infrastructure.supabase
{
    /// <summary>
    /// Contract for the online account service: login, session heartbeats, product ownership,
    /// download tokens, branches and usage logging.
    /// </summary>
    public interface ISupabaseService
    {
        Task<LoginResult> LoginAsync();

        Task<LoginResult> LoginAsync(bool overrideOldSession);

        /// <summary>
        /// When storeLogin is true the credentials are kept for the parameterless overloads and
        /// GetStoredLoginData.
        /// </summary>
        Task<LoginResult> LoginAsync(string email, string password, bool storeLogin, bool overrideOldSession = false);

        Task LogoutAsync();

        (string, string, bool) GetStoredLoginData();

        /// <summary>
        /// status of the network connection to the supabase server
        /// </summary>
        NetworkStatus NetworkStatus { get; }

        /// <summary>
        /// the current user
        /// </summary>
        User CurrentUser { get; }

        /// <summary>
        /// downloads the cdn token for the current user
        /// </summary>
        Task<CdnToken?> DownloadCdnToken();

        /// <summary>
        /// Returns null when branches could not be retrieved; keys group branch lists by an integer
        /// id.
        /// </summary>
        Task<IDictionary<int, List<Branch>>?> GetBranchesAsync(SimulatorVersion simulatorVersion);

        event EventHandler<AuthStateChangedEventArgs> AuthStateChanged;
        Task<List<PaddleProductUserStatus>?> GetUserProductsAsync();

        /// <summary>
        /// Returns null when no heartbeat response was obtained; callers must handle that case.
        /// </summary>
        Task<SessionHeartbeatResponse?> SendHeartbeatAsync();
        Task<SessionLogoutResponse?> LogoutSessionAsync();
        Task<Uri?> GetCustomerPortalUrlAsync();
        
        /// <summary>
        /// Current session state
        /// </summary>
        SessionState CurrentSessionState { get; }
        
        /// <summary>
        /// Last heartbeat timestamp
        /// </summary>
        DateTime? LastHeartbeat { get; }
        
        /// <summary>
        /// Event raised when session state changes
        /// </summary>
        event EventHandler<SessionStateChangedEventArgs> SessionStateChanged;
        Task LogPackageUsage(LogPackageUsageAirportRequest request);
    }

    internal interface ISupabaseKeyProvider
    {
        /// <summary>
        /// Requests decryption keys only for the named packages; null means no keys were returned.
        /// </summary>
        Task<List<SecretsResponse>?> DownloadAesKeysAsync(HashSet<string> packages);
    }
}
