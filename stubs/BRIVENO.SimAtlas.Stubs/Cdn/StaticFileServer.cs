// Stand-in for the CDN servers (public datasets and the private release files): a small
// static-file HTTP server on 127.0.0.1 serving one folder, for tests and tries. With a token set,
// a request whose "token" query does not match is refused with 403.
using System.Net;
using System.Net.Sockets;

namespace CdnStandIn;

public sealed class StaticFileServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;
    private readonly string? _token;

    public StaticFileServer(string root, string? token = null)
    {
        _root = Path.GetFullPath(root);
        _token = token;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Url = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public string Url { get; }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            try
            {
                await ServeOneAsync(context);
            }
            catch (Exception)
            {
                // The client went away (for example a download cancelled on logout): serve the next.
            }
        }
    }

    private async Task ServeOneAsync(HttpListenerContext context)
    {
        using var response = context.Response;
        var path = Path.GetFullPath(Path.Combine(_root, Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'))));
        if (_token != null && context.Request.QueryString["token"] != _token)
        {
            response.StatusCode = 403;
        }
        else if (!path.StartsWith(_root, StringComparison.Ordinal) || !File.Exists(path))
        {
            response.StatusCode = 404;
        }
        else
        {
            var content = await File.ReadAllBytesAsync(path);
            response.ContentLength64 = content.Length;
            await response.OutputStream.WriteAsync(content);
        }
    }

    public void Dispose() => _listener.Close();
}
