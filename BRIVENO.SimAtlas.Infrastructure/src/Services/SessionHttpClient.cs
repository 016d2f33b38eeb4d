/*
 * Sends JSON POST requests with a bearer token over one owned HttpClient, retrying failed attempts
 * with exponential backoff plus random jitter. PostWithRetryResponseAsync runs up to five
 * attempts. It returns 2xx and 4xx responses at once and retries on other status codes and on
 * exceptions, then rethrows the last failure. PostWithRetryAsync builds on it, returning the body
 * text for success and throwing with the body for anything else. CalculateDelay sets the wait
 * between attempts. Disposing the instance disposes the shared HttpClient.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BRIVENO.SimAtlas.Application.Services;
using Serilog;

namespace BRIVENO.SimAtlas.Infrastructure.Services;

/// <summary>
/// HTTP client implementation for session API operations with retry logic and proper error handling
/// </summary>
public class SessionHttpClient : ISessionHttpClient, IDisposable
{
    private readonly HttpClient _httpClient;
    /// <summary>
    /// Counts retries, not attempts: the loop runs attempt 0 through 4, so up to five sends.
    /// </summary>
    private readonly int _maxRetryAttempts = 4;
    private readonly TimeSpan _baseDelay = TimeSpan.FromSeconds(1);
    private bool _disposed = false;

    public SessionHttpClient()
    {
        // The 30-second timeout applies to each attempt separately, not to the whole retry
        // sequence.
        _httpClient = new HttpClient();
        
        // Configure default timeout of 30 seconds
        _httpClient.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Post JSON content to the specified endpoint with exponential backoff retry logic
    /// </summary>
    public async Task<string> PostWithRetryAsync(string endpoint, string content, string authToken)
    {
        var response = await PostWithRetryResponseAsync(endpoint, content, authToken).ConfigureAwait(false);
        
        if (response.IsSuccessStatusCode)
        {
            return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        }

        // Only 4xx responses can reach this point, because every other failure is retried and then
        // thrown inside PostWithRetryResponseAsync.
        var responseContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        throw new HttpRequestException($"HTTP request failed with status {response.StatusCode}: {responseContent}");
    }

    /// <summary>
    /// Post JSON content and return the full HTTP response with exponential backoff retry logic
    /// </summary>
    public async Task<HttpResponseMessage> PostWithRetryResponseAsync(string endpoint, string content, string authToken)
    {
        Exception lastException = null;

        // Both checks run before any send, so a missing token or endpoint fails at once and is
        // never retried.
        if (authToken is null)
        {
            throw new ArgumentNullException(nameof(authToken), "Authentication token cannot be null");
        }

        if (endpoint is null)
        {
            throw new ArgumentNullException(nameof(endpoint), "Endpoint cannot be null");
        }

        for (int attempt = 0; attempt <= _maxRetryAttempts; attempt++)
        {
            try
            {
                // A new request message is built on each attempt because HttpClient refuses to
                // send the same HttpRequestMessage twice.
                using var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, endpoint);
                request.Headers.Add("Authorization", $"Bearer {authToken}");
                request.Content = new StringContent(content, Encoding.UTF8, "application/json");

                var response = await _httpClient.SendAsync(request).ConfigureAwait(false);

                // Check for client errors (4xx) - don't retry these
                if ((int)response.StatusCode >= 400 && (int)response.StatusCode < 500)
                {
                    Log.Warning("Session HTTP request failed with client error {StatusCode}: {ReasonPhrase}", 
                        response.StatusCode, response.ReasonPhrase);
                    // Client errors are handed back to the caller undisposed so it can read the
                    // status and body.
                    return response;
                }

                // Success - return the response
                if (response.IsSuccessStatusCode)
                {
                    if (attempt > 0)
                    {
                        Log.Information("Session HTTP request succeeded after {Attempts} attempts", attempt + 1);
                    }
                    return response;
                }

                // Server error (5xx) - retry
                Log.Warning("Session HTTP request failed with server error {StatusCode}: {ReasonPhrase}, attempt {Attempt}/{MaxAttempts}",
                    response.StatusCode, response.ReasonPhrase, attempt + 1, _maxRetryAttempts + 1);

                // Keeps the status so that, if every attempt fails this way, the final throw
                // reports the last server error.
                lastException = new HttpRequestException($"HTTP {response.StatusCode}: {response.ReasonPhrase}");
                
                // Dispose this response since we're not returning it
                response.Dispose();
            }
            catch (TaskCanceledException ex) when (ex.InnerException is TimeoutException)
            {
                Log.Warning("Session HTTP request timeout on attempt {Attempt}/{MaxAttempts}", 
                    attempt + 1, _maxRetryAttempts + 1);
                lastException = ex;
            }
            catch (HttpRequestException ex)
            {
                Log.Warning(ex, "Session HTTP request failed on attempt {Attempt}/{MaxAttempts}", 
                    attempt + 1, _maxRetryAttempts + 1);
                lastException = ex;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Unexpected error during session HTTP request on attempt {Attempt}/{MaxAttempts}", 
                    attempt + 1, _maxRetryAttempts + 1);
                lastException = ex;
            }

            // Don't delay after the last attempt
            if (attempt < _maxRetryAttempts)
            {
                // For example, attempt 0 waits 1000 ms and attempt 3 waits 8000 ms, each plus
                // 0–999 ms of jitter. That is at most about 19 seconds of waiting across the four
                // gaps.
                var delay = CalculateDelay(attempt);
                Log.Debug("Retrying session HTTP request in {Delay}ms", delay.TotalMilliseconds);
                await Task.Delay(delay).ConfigureAwait(false);
            }
        }

        Log.Error("Session HTTP request failed after {MaxAttempts} attempts", _maxRetryAttempts + 1);
        // Rethrows the exception saved from the final attempt, which is either one built from a
        // status, a timeout, or the exception that was caught.
        throw lastException ?? new HttpRequestException("Session HTTP request failed after all retry attempts");
    }

    /// <summary>
    /// Calculate exponential backoff delay with jitter
    /// </summary>
    private TimeSpan CalculateDelay(int attempt)
    {
        // Exponential backoff: 1s, 2s, 4s, 8s
        var exponentialDelay = TimeSpan.FromMilliseconds(_baseDelay.TotalMilliseconds * Math.Pow(2, attempt));
        
        // Add up to one second of random jitter to avoid thundering herd
        var jitter = TimeSpan.FromMilliseconds(Random.Shared.Next(0, 1000));
        
        // The result grows with the attempt number, and this method places no upper limit on it.
        return exponentialDelay + jitter;
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        // The _disposed flag makes repeated Dispose calls harmless. The finalizer path (disposing
        // false) does nothing.
        if (!_disposed && disposing)
        {
            _httpClient?.Dispose();
            _disposed = true;
        }
    }
}
