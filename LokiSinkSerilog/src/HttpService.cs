/*
 * Wraps an HttpClient to send JSON POSTs and plain GETs, logging non-success status codes as
 * warnings and exceptions as errors through the given Serilog logger. Each method returns the
 * response, which the caller disposes, or null when a caught exception occurs.
 */
using System.Net.Http;
using Serilog;

namespace LokiSinkSerilog;

public class HttpService(HttpClient httpClient, ILogger logger)
{
    public async Task<HttpResponseMessage?> PostAsync<T> (string url, T data, CancellationToken token = default)
    {
        try
        {
            string jsonData = System.Text.Json.JsonSerializer.Serialize(data);
            using var content = new StringContent(jsonData, System.Text.Encoding.UTF8, "application/json");
            
            var response = await httpClient.PostAsync(url, content, token);
            // A non-success response is still returned, so callers must check the status
            // themselves.
            if (!response.IsSuccessStatusCode)
            {
                logger.Warning("HTTP POST {Url} failed: {StatusCode}", url, (int)response.StatusCode);
            }
            return response;
        }
        catch (Exception ex)
        {
			// Only the first line of the exception message is logged, and any exception type
			// yields null.
			logger.Error("HTTP POST {Url} error: {Message}", url, ex.Message.Split('\n')[0]);
            return null;
        }
    }
    public async Task<HttpResponseMessage?> GetAsync(string url, CancellationToken token = default)
    {
        try
        {
            var response = await httpClient.GetAsync(url, token);
            
            if (!response.IsSuccessStatusCode)
            {
                logger.Warning("HTTP GET {Url} failed: {StatusCode}", url, (int)response.StatusCode);
            }
            
            return response;
        }
        catch (Exception ex)when (ex is HttpRequestException or TaskCanceledException)
        {
			logger.Error("HTTP GET {Url} error: {Message}", url, ex.Message.Split('\n')[0]);
            return null;
        }
    }
}
