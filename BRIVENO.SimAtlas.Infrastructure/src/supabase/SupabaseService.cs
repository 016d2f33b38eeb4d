using System.Text.Json;
using System.Text.Json.Nodes;
using BRIVENO.SimAtlas.Application.Services;
using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Domain.Models.EdgeFunctions;
using BRIVENO.SimAtlas.Domain.Models.Server;
using Supabase;
using Supabase.Gotrue;

namespace BRIVENO.SimAtlas.Infrastructure.supabase;

/// <summary>
/// The account service over the Supabase client: password sign-in with an optional stored login,
/// one active device session per account, and the product's server functions (CDN token,
/// branches, products, usage log, package secrets).
/// </summary>
public class SupabaseService : ISupabaseService, ISupabaseKeyProvider
{
    /// <summary>
    /// The RSA key pair AesKeyService creates; the server encrypts package secrets for it.
    /// </summary>
    private const string SecretsKeyName = "SupabaseSecrets2";

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly Client _client;
    private readonly SupabaseLoginDataStore _loginDataStore;
    private readonly IRsaKeyService? _rsaKeyService;

    public SupabaseService(Client client, IAppEnvironmentService appEnvironmentService, IRsaKeyService? rsaKeyService = null)
    {
        _client = client;
        _rsaKeyService = rsaKeyService;
        _loginDataStore = new SupabaseLoginDataStore(appEnvironmentService);
        _client.AuthStateChanged += (_, state) => AuthStateChanged?.Invoke(this, new AuthStateChangedEventArgs(state, _client.CurrentUser));
        _client.SetPersistence(new SupabaseAuthPersistance(appEnvironmentService));
        if (_client.RetrieveSession() != null)
        {
            SetSessionState(SessionState.Authenticated);
        }
    }

    public event EventHandler<AuthStateChangedEventArgs>? AuthStateChanged;
    public event EventHandler<SessionStateChangedEventArgs>? SessionStateChanged;

    public NetworkStatus NetworkStatus { get; private set; } = NetworkStatus.Unknown;
    public User CurrentUser => _client.CurrentUser!;
    public SessionState CurrentSessionState { get; private set; } = SessionState.Unauthenticated;
    public DateTime? LastHeartbeat { get; private set; }

    public Task<LoginResult> LoginAsync() => LoginAsync(false);

    public Task<LoginResult> LoginAsync(bool overrideOldSession)
    {
        if (!_loginDataStore.LoadLoginData(out var email, out var password))
        {
            return Task.FromResult(new LoginResult(false, "No stored login."));
        }
        return LoginAsync(email, password, false, overrideOldSession);
    }

    /// <summary>
    /// Another device's active session is taken over only when asked to; otherwise the sign-in is
    /// undone and reported as SessionActiveElsewhere.
    /// </summary>
    public async Task<LoginResult> LoginAsync(string email, string password, bool storeLogin, bool overrideOldSession = false)
    {
        try
        {
            await _client.SignIn(email, password);
            var started = JsonNode.Parse(await Invoke("session-start", new { @override = overrideOldSession }))?["success"]?.GetValue<bool>() == true;
            if (!started)
            {
                await _client.SignOut();
                SetSessionState(SessionState.Unauthenticated);
                return new LoginResult(false, "The account is in use on another device.", SessionActiveElsewhere: true);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or HttpRequestException)
        {
            Log.Warning("Login failed: {Message}", ex.Message);
            return new LoginResult(false, ex.Message);
        }

        if (storeLogin)
        {
            _loginDataStore.SaveLoginData(email, password);
        }
        SetSessionState(SessionState.Authenticated);
        return new LoginResult(true);
    }

    public async Task LogoutAsync()
    {
        await LogoutSessionAsync();
        await _client.SignOut();
        _loginDataStore.DeleteLoginData();
        SetSessionState(SessionState.Unauthenticated);
    }

    public (string, string, bool) GetStoredLoginData()
    {
        var found = _loginDataStore.LoadLoginData(out var email, out var password);
        return (email, password, found);
    }

    /// <summary>
    /// Throws UnauthorizedAccessException when nobody is signed in.
    /// </summary>
    public async Task<CdnToken?> DownloadCdnToken()
    {
        if (_client.CurrentUser == null)
        {
            throw new UnauthorizedAccessException("Not signed in.");
        }
        return JsonSerializer.Deserialize<CdnToken>(await Invoke("cdn-token", new { }), Json);
    }

    public async Task<IDictionary<int, List<Branch>>?> GetBranchesAsync(SimulatorVersion simulatorVersion)
    {
        try
        {
            return JsonSerializer.Deserialize<Dictionary<int, List<Branch>>>(
                await Invoke("branches", new { simulator = simulatorVersion.ToString() }), Json);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Could not get branches for {Simulator}", simulatorVersion);
            return null;
        }
    }

    public Task<List<PaddleProductUserStatus>?> GetUserProductsAsync() => TryInvoke<List<PaddleProductUserStatus>>("user-products", new { });

    /// <summary>
    /// A heartbeat the server answers as inactive means another device took the session over.
    /// </summary>
    public async Task<SessionHeartbeatResponse?> SendHeartbeatAsync()
    {
        var response = await TryInvoke<SessionHeartbeatResponse>("session-heartbeat", new { });
        if (response != null)
        {
            LastHeartbeat = DateTime.UtcNow;
            if (!response.Active)
            {
                SetSessionState(SessionState.SessionTakenOver);
            }
        }
        return response;
    }

    public Task<SessionLogoutResponse?> LogoutSessionAsync() => TryInvoke<SessionLogoutResponse>("session-logout", new { });

    public async Task<Uri?> GetCustomerPortalUrlAsync()
    {
        var url = (await TryInvoke<JsonObject>("customer-portal", new { }))?["url"]?.GetValue<string>();
        return url == null ? null : new Uri(url);
    }

    public async Task LogPackageUsage(LogPackageUsageAirportRequest request)
    {
        await TryInvoke<JsonObject>("log-package-usage", request);
    }

    public async Task<List<SecretsResponse>?> DownloadAesKeysAsync(HashSet<string> packages)
    {
        if (_rsaKeyService == null)
        {
            throw new InvalidOperationException("No RSA key service is available to receive package secrets.");
        }
        var publicKey = _rsaKeyService.ExportPublicKey(SecretsKeyName);
        return JsonSerializer.Deserialize<List<SecretsResponse>>(
            await Invoke("package-secrets", new { packages, publicKey }), Json);
    }

    private async Task<string> Invoke(string function, object body)
    {
        try
        {
            var answer = await _client.Invoke(function, JsonSerializer.Serialize(body, Json));
            NetworkStatus = NetworkStatus.Online;
            return answer;
        }
        catch (HttpRequestException)
        {
            NetworkStatus = NetworkStatus.Offline;
            throw;
        }
    }

    /// <summary>
    /// Null when the call fails, for the members whose callers handle a missing answer.
    /// </summary>
    private async Task<T?> TryInvoke<T>(string function, object body) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(await Invoke(function, body), Json);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Server function {Function} failed", function);
            return null;
        }
    }

    private void SetSessionState(SessionState newState)
    {
        var oldState = CurrentSessionState;
        if (oldState == newState) return;
        CurrentSessionState = newState;
        SessionStateChanged?.Invoke(this, new SessionStateChangedEventArgs(oldState, newState));
    }
}
