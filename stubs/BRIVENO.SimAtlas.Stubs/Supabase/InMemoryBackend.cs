// Stand-in for the Supabase server behind a URL: accounts, sessions and the product's server
// functions, kept in memory. Billing answers unpaid: no products, and package secrets only for
// packages a test has marked as owned.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Supabase.Gotrue;

namespace Supabase;

public class InMemoryBackend
{
    private static readonly ConcurrentDictionary<string, InMemoryBackend> Servers = new();

    private readonly object _lock = new();
    private readonly Dictionary<string, (string Password, User User)> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> _sessions = new();
    private readonly Dictionary<string, string> _activeDeviceSession = new();
    private readonly Dictionary<string, HashSet<int>> _owned = new();
    private readonly Dictionary<int, string> _packageKeys = new();
    private readonly Dictionary<string, string> _branches = new();

    public static InMemoryBackend For(string url) => Servers.GetOrAdd(url, _ => new InMemoryBackend());

    public string CdnBaseUrl { get; set; } = "http://127.0.0.1/";
    public string CdnToken { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    public TimeSpan CdnTokenLifetime { get; set; } = TimeSpan.FromHours(1);
    public List<string> UsageLog { get; } = new();

    public void AddAccount(string email, string password)
    {
        lock (_lock) _accounts[email] = (password, new User { Id = Guid.NewGuid().ToString(), Email = email });
    }

    public void SetPackageOwned(string email, int packageId)
    {
        lock (_lock)
        {
            var userId = _accounts[email].User.Id!;
            if (!_owned.TryGetValue(userId, out var set)) _owned[userId] = set = new HashSet<int>();
            set.Add(packageId);
        }
    }

    public void AddPackageKey(int packageId, string hexKey)
    {
        lock (_lock) _packageKeys[packageId] = hexKey;
    }

    /// <summary>
    /// The JSON the branches function answers for one simulator: an object keyed by package id.
    /// </summary>
    public void SetBranches(string simulator, string json)
    {
        lock (_lock) _branches[simulator] = json;
    }

    internal Session SignIn(string email, string password)
    {
        lock (_lock)
        {
            if (!_accounts.TryGetValue(email, out var account) || account.Password != password)
            {
                throw new UnauthorizedAccessException("Invalid login credentials");
            }
            var session = new Session
            {
                AccessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
                ExpiresAt = DateTime.UtcNow.AddHours(1),
                User = account.User
            };
            _sessions[session.AccessToken] = session;
            return session;
        }
    }

    internal void SignOut(string token)
    {
        lock (_lock) _sessions.Remove(token);
    }

    internal User? UserForToken(string token)
    {
        lock (_lock) return _sessions.TryGetValue(token, out var s) && s.ExpiresAt > DateTime.UtcNow ? s.User : null;
    }

    /// <summary>
    /// The branch list is public; every other function needs a valid session.
    /// </summary>
    internal string Invoke(string functionName, string? token, string jsonBody)
    {
        var body = string.IsNullOrEmpty(jsonBody) ? new JsonObject() : JsonNode.Parse(jsonBody)!.AsObject();
        if (functionName == "branches")
        {
            lock (_lock) return _branches.TryGetValue((string?)body["simulator"] ?? "", out var branches) ? branches : "{}";
        }
        var user = (token == null ? null : UserForToken(token)) ?? throw new UnauthorizedAccessException("Session is not valid.");
        lock (_lock)
        {
            switch (functionName)
            {
                case "cdn-token":
                    return new JsonObject
                    {
                        ["baseUrl"] = CdnBaseUrl,
                        ["token"] = "?token=" + CdnToken,
                        ["expiresAt"] = DateTime.UtcNow.Add(CdnTokenLifetime)
                    }.ToJsonString();
                case "user-products":
                    return "[]";
                case "customer-portal":
                    return "{\"url\":null}";
                case "session-start":
                    var taken = _activeDeviceSession.TryGetValue(user.Id!, out var active) && active != token && _sessions.ContainsKey(active);
                    if (taken && body["override"]?.GetValue<bool>() != true)
                    {
                        return "{\"success\":false}";
                    }
                    _activeDeviceSession[user.Id!] = token;
                    return "{\"success\":true}";
                case "session-heartbeat":
                    var isActive = _activeDeviceSession.TryGetValue(user.Id!, out var current) && current == token;
                    return new JsonObject { ["active"] = isActive, ["serverTime"] = DateTime.UtcNow }.ToJsonString();
                case "session-logout":
                    var wasActive = _activeDeviceSession.TryGetValue(user.Id!, out var mine) && mine == token;
                    if (wasActive) _activeDeviceSession.Remove(user.Id!);
                    return new JsonObject { ["success"] = wasActive }.ToJsonString();
                case "log-package-usage":
                    UsageLog.Add(body.ToJsonString());
                    return "{}";
                case "package-secrets":
                    return Secrets(user, body);
                default:
                    throw new InvalidOperationException($"Unknown function '{functionName}'.");
            }
        }
    }

    /// <summary>
    /// Each owned package's key, encrypted with the caller's RSA public key (OAEP SHA-256).
    /// </summary>
    private string Secrets(User user, JsonObject body)
    {
        using var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String((string)body["publicKey"]!), out _);
        var owned = _owned.TryGetValue(user.Id!, out var set) ? set : new HashSet<int>();
        var answer = new JsonArray();
        foreach (var node in body["packages"]!.AsArray())
        {
            var packageId = int.Parse(node!.ToString());
            if (owned.Contains(packageId) && _packageKeys.TryGetValue(packageId, out var key))
            {
                var secret = rsa.Encrypt(Encoding.UTF8.GetBytes(key), RSAEncryptionPadding.OaepSHA256);
                answer.Add(new JsonObject { ["packageId"] = packageId, ["rsaEncryptedSecret"] = Convert.ToBase64String(secret) });
            }
        }
        return answer.ToJsonString();
    }
}
