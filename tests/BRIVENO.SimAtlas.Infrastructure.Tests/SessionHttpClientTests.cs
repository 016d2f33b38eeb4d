using System.Net.Http;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SessionHttpClientTests
{
    [Fact]
    public async Task Post_is_retried_after_a_server_error()
    {
        using var server = TestHttp.Statuses(500, 200);
        using var client = new SessionHttpClient();

        Assert.Equal("{\"ok\":true}", await client.PostWithRetryAsync(server.Url, "{}", "token-1"));
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public async Task Post_is_not_retried_after_a_client_error()
    {
        using var server = TestHttp.Statuses(401);
        using var client = new SessionHttpClient();

        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostWithRetryAsync(server.Url, "{}", "token-1"));
        Assert.Equal(1, server.Requests);
    }
}
