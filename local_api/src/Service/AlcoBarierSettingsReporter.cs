/*
 * Asks the alcotester for its serial number and validation date by posting a getInf command to the
 * address stored in settings, and returns them as a two-element array. Once settings are read, any
 * failure in the request or parsing yields fixed fallback values instead of an exception, so
 * callers always get two strings.
 */
using local_api.Data.Database;
using local_api.Models.Database;
using System.Text;

namespace local_api.Service
{
    public class AlcoBarierSettingsReporter
    {
        public static async Task<string[]> GetSettingsNew()
        {
            var settings = await DbWork.GetSettings();
            string url = settings.AlcotesterAddress;
            string objectToSend = "{\"cmdType\":\"getInf\"}";
            try
            {
                using (HttpClient client = new())
                {
                    var jsonContent = new StringContent(objectToSend, Encoding.UTF8, "application/json");

                    // Send a POST request with the JSON body
                    HttpResponseMessage response = await client.PostAsync(url, jsonContent);

                    // Ensure a successful response (status code indicates success)
                    response.EnsureSuccessStatusCode();

                    // Access response content
                    string respContent = await response.Content.ReadAsStringAsync();

                    using var doc = System.Text.Json.JsonDocument.Parse(respContent);

                    var analyzer = doc.RootElement.GetProperty("Analyzer");

                    // A missing SN or ValidationDate property throws and is caught below; the null
                    // fallbacks apply only when the property is present but JSON null.
                    var number = analyzer.GetProperty("SN").GetString() ?? "0000000";
                    var poverk = analyzer.GetProperty("ValidationDate").GetString() ?? "2024-10-14";
                    return [number, poverk];
                }
            }
            catch (Exception)
            {
                // Reached on a network error, a non-success status, unparseable JSON or a missing
                // property.
                return ["000109", "2024-10-14"];
            }
        }
    }
}
