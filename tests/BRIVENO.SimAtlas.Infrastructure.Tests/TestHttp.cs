using System.Net;
using System.Net.Sockets;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

/// <summary>
/// A listener on 127.0.0.1 that answers each request through the test's handler and counts them.
/// </summary>
internal sealed class TestHttp : IDisposable
{
    private readonly HttpListener _listener = new();
    private int _requests;

    public TestHttp(Func<HttpListenerContext, int, Task> handler)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                var number = Interlocked.Increment(ref _requests);
                _ = Task.Run(async () =>
                {
                    await handler(context, number);
                    context.Response.Close();
                });
            }
        });
    }

    public string Url { get; }
    public int Requests => _requests;

    /// <summary>
    /// Answers with the statuses in turn (the last one repeats) and a short body.
    /// </summary>
    public static TestHttp Statuses(params int[] statuses) => new(async (context, number) =>
    {
        context.Response.StatusCode = statuses[Math.Min(number, statuses.Length) - 1];
        await context.Response.OutputStream.WriteAsync("{\"ok\":true}"u8.ToArray());
    });

    public void Dispose() => _listener.Close();
}
