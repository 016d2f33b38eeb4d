using BRIVENO.SimAtlas.Domain.Models;
using BRIVENO.SimAtlas.Infrastructure.security;
using BRIVENO.SimAtlas.Infrastructure.Services;
using BRIVENO.SimAtlas.Shared;
using Microsoft.Extensions.Logging.Abstractions;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class AccountTests
{
    [Fact]
    public async Task Login_then_logout_and_a_wrong_password_is_refused()
    {
        var accounts = new Accounts();
        var service = accounts.Service;
        var states = new List<SessionState>();
        service.SessionStateChanged += (_, e) => states.Add(e.NewState);

        Assert.False((await service.LoginAsync(Accounts.Email, "wrong", storeLogin: false)).Success);
        Assert.Null(service.CurrentUser);

        Assert.True((await service.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: false)).Success);
        Assert.Equal(Accounts.Email, service.CurrentUser.Email);
        await service.LogoutAsync();

        Assert.Null(service.CurrentUser);
        Assert.Equal([SessionState.Authenticated, SessionState.Unauthenticated], states);
    }

    [Fact]
    public async Task Stored_login_is_used_by_the_parameterless_login_and_kept_beside_the_session()
    {
        var accounts = new Accounts();
        Assert.False((await accounts.Service.LoginAsync()).Success);

        await accounts.Service.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: true);
        var second = accounts.NewService();
        Assert.Equal((Accounts.Email, Accounts.Password, true), second.GetStoredLoginData());

        Assert.True((await accounts.NewService().LoginAsync(overrideOldSession: true)).Success);
    }

    [Fact]
    public async Task A_second_device_needs_to_take_the_session_over()
    {
        var accounts = await Accounts.SignedIn();
        var other = accounts.NewService(new AppEnvironmentService(Path.Combine(TestEnvironment.NewFolder(), "new profile")));

        var refused = await other.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: false);
        Assert.True(refused.SessionActiveElsewhere);
        Assert.True((await other.LoginAsync(Accounts.Email, Accounts.Password, false, overrideOldSession: true)).Success);

        Assert.False((await accounts.Service.SendHeartbeatAsync())!.Active);
        Assert.Equal(SessionState.SessionTakenOver, accounts.Service.CurrentSessionState);

        Assert.True((await accounts.Service.LoginAsync(Accounts.Email, Accounts.Password, false, overrideOldSession: true)).Success);
        Assert.True((await other.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: false)).SessionActiveElsewhere);
        Assert.Equal(SessionState.Unauthenticated, other.CurrentSessionState);
    }

    [Fact]
    public async Task A_session_is_persisted_and_loaded_back()
    {
        var accounts = await Accounts.SignedIn();

        var restarted = accounts.NewService();

        Assert.Equal(Accounts.Email, restarted.CurrentUser.Email);
        Assert.Equal(SessionState.Authenticated, restarted.CurrentSessionState);
    }

    [Fact]
    public void Encrypted_string_store_round_trips_and_drops_a_tampered_file()
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "meta", "release.ENC");
        EncryptedStringDataStore.SaveData(file, "{\"release\":1}");
        Assert.DoesNotContain("release", File.ReadAllText(file));
        Assert.Equal("{\"release\":1}", EncryptedStringDataStore.LoadData(file));

        var bytes = File.ReadAllBytes(file);
        bytes[^1] ^= 0xFF;
        File.WriteAllBytes(file, bytes);

        Assert.Null(EncryptedStringDataStore.LoadData(file));
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Cdn_token_is_fetched_cached_and_refreshed_and_empty_when_signed_out()
    {
        var accounts = new Accounts();
        using var provider = new SupabaseCndTokenProvider(accounts.Service);
        Assert.Equal("", (await provider.GetTokenAsync()).Token);

        await accounts.Service.LoginAsync(Accounts.Email, Accounts.Password, storeLogin: false);
        accounts.Server.CdnTokenLifetime = TimeSpan.FromSeconds(30);
        var shortLived = await provider.GetTokenAsync();
        Assert.Equal("?token=" + accounts.Server.CdnToken, shortLived.Token);
        accounts.Server.CdnTokenLifetime = TimeSpan.FromHours(1);
        var refreshed = await provider.GetTokenAsync();
        Assert.NotSame(shortLived, refreshed);
        Assert.Same(refreshed, await provider.GetTokenAsync());
    }

    [Fact]
    public async Task Aes_key_is_given_for_an_owned_package_only()
    {
        var accounts = await Accounts.SignedIn();
        var key = Convert.ToHexString(Enumerable.Range(1, 32).Select(i => (byte)i).ToArray());
        accounts.Server.AddPackageKey(7, key);
        accounts.Server.AddPackageKey(8, key);
        accounts.Server.SetPackageOwned(Accounts.Email, 7);
        var aes = new AesKeyService(accounts.Service, accounts.Rsa, NullLogger<AesKeyService>.Instance);

        using var packageKey = await aes.GetKeyForPackageAsync("7");

        Assert.Equal(Convert.FromHexString(key), packageKey.Data.ToArray());
        await Assert.ThrowsAnyAsync<Exception>(() => aes.GetKeyForPackageAsync("8"));
    }
}
