// Stand-in for the Supabase client: password sign-in, sign-out, a persisted session and calls to
// the product's server functions, all answered by the in-memory server registered for the URL.
using Supabase.Gotrue;
using Supabase.Gotrue.Constants;
using Supabase.Gotrue.Interfaces;

namespace Supabase;

public class SupabaseOptions
{
}

public class Client
{
    private readonly InMemoryBackend _backend;
    private IGotrueSessionPersistence<Session>? _persistence;

    public Client(string supabaseUrl, string supabaseKey, SupabaseOptions? options = null)
    {
        _backend = InMemoryBackend.For(supabaseUrl);
    }

    public Session? CurrentSession { get; private set; }

    public User? CurrentUser => CurrentSession?.User;

    public event EventHandler<AuthState>? AuthStateChanged;

    public void SetPersistence(IGotrueSessionPersistence<Session> persistence)
    {
        _persistence = persistence;
    }

    /// <summary>
    /// Takes the persisted session back when the server still knows it; a stale one is dropped.
    /// </summary>
    public Session? RetrieveSession()
    {
        var session = _persistence?.LoadSession();
        if (session?.AccessToken == null || _backend.UserForToken(session.AccessToken) == null)
        {
            return null;
        }
        CurrentSession = session;
        AuthStateChanged?.Invoke(this, AuthState.SignedIn);
        return session;
    }

    public Task<Session> SignIn(string email, string password)
    {
        CurrentSession = _backend.SignIn(email, password);
        _persistence?.SaveSession(CurrentSession);
        AuthStateChanged?.Invoke(this, AuthState.SignedIn);
        return Task.FromResult(CurrentSession);
    }

    public Task SignOut()
    {
        if (CurrentSession?.AccessToken != null)
        {
            _backend.SignOut(CurrentSession.AccessToken);
        }
        CurrentSession = null;
        _persistence?.DestroySession();
        AuthStateChanged?.Invoke(this, AuthState.SignedOut);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Calls a named server function, as the signed-in user when there is one, and returns its JSON
    /// answer.
    /// </summary>
    public Task<string> Invoke(string functionName, string jsonBody)
    {
        return Task.FromResult(_backend.Invoke(functionName, CurrentSession?.AccessToken, jsonBody));
    }
}
