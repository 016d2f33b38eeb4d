using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Infrastructure.supabase;
using BRIVENO.SimAtlas.RsaKeyStandIn;
using Supabase;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

/// <summary>
/// An account service over its own in-memory server, with one account the tests sign in with.
/// </summary>
internal sealed class Accounts
{
    public const string Email = "pilot@example.com";
    public const string Password = "correct horse";

    public string Url { get; } = "https://" + Guid.NewGuid().ToString("N") + ".supabase.test";
    public InMemoryBackend Server => InMemoryBackend.For(Url);
    public AppEnvironmentService Env { get; } = new(TestEnvironment.NewFolder());
    public InMemoryRsaKeyService Rsa { get; } = new();
    public SupabaseService Service { get; }

    public Accounts()
    {
        Server.AddAccount(Email, Password);
        Service = NewService();
    }

    public SupabaseService NewService(AppEnvironmentService? env = null) => new(new Client(Url, "anon", new SupabaseOptions()), env ?? Env, Rsa);

    public static async Task<Accounts> SignedIn()
    {
        var accounts = new Accounts();
        Assert.True((await accounts.Service.LoginAsync(Email, Password, storeLogin: false)).Success);
        return accounts;
    }
}
