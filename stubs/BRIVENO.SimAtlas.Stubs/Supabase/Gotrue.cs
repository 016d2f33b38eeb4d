// Stand-in for the Supabase sign-in client's types (Gotrue): a signed-in user, the session that
// proves it, the sign-in states and the hook for keeping a session on disk.
namespace Supabase.Gotrue
{
    public class User
    {
        public string? Id { get; set; }
        public string? Email { get; set; }
    }

    public class Session
    {
        public string? AccessToken { get; set; }
        public DateTime ExpiresAt { get; set; }
        public User? User { get; set; }
    }
}

namespace Supabase.Gotrue.Constants
{
    public enum AuthState
    {
        SignedIn,
        SignedOut
    }
}

namespace Supabase.Gotrue.Interfaces
{
    public interface IGotrueSessionPersistence<TSession>
    {
        void SaveSession(TSession session);
        TSession? LoadSession();
        void DestroySession();
    }
}
