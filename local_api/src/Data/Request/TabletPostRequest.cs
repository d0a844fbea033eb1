using System.Text;
using System.Text.Json;

namespace local_api.Data.Request;

/// <summary>
/// Requests to the face terminal.
/// </summary>
public static class TabletPostRequest
{
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Returns the terminal's body; when it does not answer, a body whose status is not 0, so callers
    /// read a failure instead of an exception.
    /// </summary>
    public static async Task<string> SendPostRequest(string baseUrl, string json, string api)
    {
        try
        {
            using var content = new StringContent(json, Encoding.UTF8, "application/json");
            using var response = await HttpClient.PostAsync(baseUrl.TrimEnd('/') + api, content);
            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            return JsonSerializer.Serialize(new { status = -1, msg = ex.Message });
        }
    }
}
