using BRIVENO.SimAtlas.Application.NamedPipe;
using BRIVENO.SimAtlas.Infrastructure.NamedPipe;

namespace BRIVENO.SimAtlas.Infrastructure.Tests;

public class NamedPipeTests
{
    [Fact]
    public async Task Server_receives_what_a_client_sends_and_a_send_without_server_fails()
    {
        var pipeName = "simatlas-test-" + Guid.NewGuid().ToString("N");
        var received = new TaskCompletionSource<string>();
        using var server = new NamedPipeServer(pipeName);
        using var cts = new CancellationTokenSource();
        _ = Task.Run(() => server.StartAsync(message =>
        {
            received.TrySetResult(message);
            return Task.FromResult(MessageHandlerResult.Continue);
        }, cts.Token));

        using var client = new NamedPipeClient(pipeName);
        var sent = false;
        for (var i = 0; i < 20 && !sent; i++)
        {
            sent = client.SendOneTimeMessage("OtherInstanceStarted", 500);
        }

        Assert.True(sent);
        Assert.Equal("OtherInstanceStarted", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        using var nobody = new NamedPipeClient("simatlas-test-nobody-" + Guid.NewGuid().ToString("N"));
        Assert.False(nobody.SendOneTimeMessage("hello", 200));
        cts.Cancel();
    }

    [Fact]
    public async Task A_client_that_sends_before_the_server_starts_is_delivered_once_it_runs()
    {
        var pipeName = "simatlas-test-" + Guid.NewGuid().ToString("N");
        using var client = new NamedPipeClient(pipeName);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var send = client.SendAsync("RequestLauncherPath", cts.Token);
        await Task.Delay(6000); // longer than one connect attempt

        var received = new TaskCompletionSource<string>();
        using var server = new NamedPipeServer(pipeName);
        _ = Task.Run(() => server.StartAsync(message =>
        {
            received.TrySetResult(message);
            return Task.FromResult(MessageHandlerResult.Continue);
        }, cts.Token));

        await send;
        Assert.Equal("RequestLauncherPath", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        cts.Cancel();
    }
}
