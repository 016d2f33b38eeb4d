namespace BRIVENO.SimAtlas.Application.Services;

public interface ISessionHttpClient
{
    Task<string> PostWithRetryAsync(string endpoint, string content, string authToken);
    Task<HttpResponseMessage> PostWithRetryResponseAsync(string endpoint, string content, string authToken);
}
