using System.Net;
using System.Net.Http;
using BRIVENO.SimAtlas.Infrastructure.Services;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class SessionHttpClientTests
{
    /// <summary>
    /// Answers each POST on 127.0.0.1 with the next status in the list and counts the requests.
    /// </summary>
    private static (HttpListener listener, string url, Func<int> count) Serve(params int[] statuses)
    {
        var port = Random.Shared.Next(20000, 60000);
        var listener = new HttpListener();
        var url = $"http://127.0.0.1:{port}/session/";
        listener.Prefixes.Add(url);
        listener.Start();
        var requests = 0;
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var status = statuses[Math.Min(requests, statuses.Length - 1)];
                Interlocked.Increment(ref requests);
                Assert.Equal("Bearer token-1", context.Request.Headers["Authorization"]);
                context.Response.StatusCode = status;
                await context.Response.OutputStream.WriteAsync("{\"ok\":true}"u8.ToArray());
                context.Response.Close();
            }
        });
        return (listener, url, () => requests);
    }

    [Fact]
    public async Task Post_is_retried_after_a_server_error()
    {
        var (listener, url, count) = Serve(500, 200);
        using var _ = listener;
        using var client = new SessionHttpClient();

        Assert.Equal("{\"ok\":true}", await client.PostWithRetryAsync(url, "{}", "token-1"));
        Assert.Equal(2, count());
    }

    [Fact]
    public async Task Post_is_not_retried_after_a_client_error()
    {
        var (listener, url, count) = Serve(401);
        using var _ = listener;
        using var client = new SessionHttpClient();

        await Assert.ThrowsAsync<HttpRequestException>(() => client.PostWithRetryAsync(url, "{}", "token-1"));
        Assert.Equal(1, count());
    }
}
