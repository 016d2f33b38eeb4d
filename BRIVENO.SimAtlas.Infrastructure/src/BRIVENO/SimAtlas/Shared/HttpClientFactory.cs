namespace BRIVENO.SimAtlas.Shared;

public static class HttpClientFactory
{
    private static readonly HttpClient Shared = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>
    /// One client for the process, so connections are reused.
    /// </summary>
    public static HttpClient Create() => Shared;
}
