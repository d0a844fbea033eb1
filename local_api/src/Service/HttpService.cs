using System.Text;
using System.Text.Json;
using Serilog;

namespace local_api.Service;

/// <summary>
/// The library's HttpService logging to the application's Serilog logger, plus a multipart upload
/// with the same contract: null when no response arrived, failures logged.
/// </summary>
public class HttpService(HttpClient httpClient) : LokiSinkSerilog.HttpService(httpClient, Log.Logger)
{
    /// <summary>
    /// Posts <paramref name="data"/> as JSON in the form field <paramref name="fieldName"/> together
    /// with the file at <paramref name="filePath"/> as multipart/form-data.
    /// </summary>
    public async Task<HttpResponseMessage?> PostAsync<T>(string url, T data, string filePath, string fieldName, CancellationToken token = default)
    {
        try
        {
            using var content = new MultipartFormDataContent();
            content.Add(new StringContent(JsonSerializer.Serialize(data), Encoding.UTF8, "application/json"), fieldName);
            await using var file = File.OpenRead(filePath);
            content.Add(new StreamContent(file), "file", Path.GetFileName(filePath));

            var response = await httpClient.PostAsync(url, content, token);
            if (!response.IsSuccessStatusCode)
            {
                Log.Logger.Warning("HTTP POST {Url} failed: {StatusCode}", url, (int)response.StatusCode);
            }
            return response;
        }
        catch (Exception ex)
        {
            Log.Logger.Error("HTTP POST {Url} error: {Message}", url, ex.Message.Split('\n')[0]);
            return null;
        }
    }
}
