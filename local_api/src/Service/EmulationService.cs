/*
 * Starts emulated test cycles by posting canned JSON request files from the Scripts folder to the
 * local CycleStart endpoint, with the alcohol value in the query string. TestWrapper first seeds
 * test users and then maps a test type to a request file. OldTestWrapper picks the file from flags
 * and does no seeding. Both hand off to StartTest, which reads the file, posts it to port 8080
 * inside a container or port 80 otherwise, and blocks for 1.5 s afterwards.
 */
using local_api.Data.Database;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace local_api.Service;

/// <summary>
/// Сервис для тестирования замены лица, трекинга, анонимности и др.
/// </summary>
public class EmulationService
{
    private ILogger<EmulationService> _logger;
    private IConfiguration _configuration;

    /// <summary>
    /// Установка константных данных для тестов
    /// </summary>
    /// <param name="testType">Тип теста</param>
    /// <param name="alcohol">Содержания алкоголя</param>
    public static async Task TestWrapper(string testType, double alcohol = 0)
    {
        // Seeding runs before the switch, so it happens even for an unknown test type.
        await DbWork.InsertTestUsers();
        string reqDataPath = "";
        // An unmatched testType leaves the path empty, and reading an empty path in StartTest
        // throws.
        switch (testType)
        {
            case "SingleUserDefaultTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/single_face_request_user1.json"
                );
                break;
            case "SingleDifferentUserDefaultTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/single_face_request_user2.json"
                );
                break;
            case "MultipleUsersTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/double_face_request.json"
                );
                break;
            case "AlcoholTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/single_face_request_user1.json"
                );
                // AlcoholTest replaces whatever alcohol value the caller passed with 0.07 and
                // reuses the user1 request.
                alcohol = 0.07;
                break;
            case "AnonymTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/anonym_request.json"
                );
                break;
            case "SameAsUserTest":
                reqDataPath = Path.Combine(
                    Directory.GetCurrentDirectory(),
                    "Scripts/single_face_request_user_no_incapsulation.json"
                );
                break;
        }
        await StartTest(reqDataPath, alcohol);
    }

    /// <summary>
    /// Тестирование стандартного процесса алкотестирования
    /// </summary>
    /// <param name="alcohol">Количество алкоголя</param>
    public static async Task OldTestWrapper(
        double alcohol = 0,
        bool multipleUsersAtOnce = false,
        bool differentUser = false,
        bool isAnonym = false
    )
    {
        string reqDataPath = string.Empty;

        // Multiple users override differentUser; without it, differentUser chooses between the
        // user1 and user2 files.
        if (!multipleUsersAtOnce)
        {
            reqDataPath = Path.Combine(
                Directory.GetCurrentDirectory(),
                !differentUser
                    ? "Scripts/single_face_request_user1.json"
                    : "Scripts/single_face_request_user2.json"
            );
        }
        else if (multipleUsersAtOnce)
        {
            reqDataPath = Path.Combine(
                Directory.GetCurrentDirectory(),
                "Scripts/double_face_request.json"
            );
        }

        await StartTest(reqDataPath, alcohol);
    }

    private static async Task StartTest(string path, double alcohol)
    {
        string jsonObjectString = await File.ReadAllTextAsync(path);

        using (var client = new HttpClient())
        {
            string url;
            if (DbWork.IsContainerRuntime())
            {
                // InvariantCulture keeps a '.' decimal separator, so 0.07 goes out as "0.07"
                // rather than "0,07" under comma-decimal cultures.
                url =
                    "http://localhost:8080/api/Home/CycleStart?alcohol="
                    + alcohol.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            else
            {
                url =
                    "http://localhost:80/api/Home/CycleStart?alcohol="
                    + alcohol.ToString(System.Globalization.CultureInfo.InvariantCulture);
            }

            var jsonBodyContent = new StringContent(
                jsonObjectString,
                System.Text.Encoding.UTF8,
                "application/json"
            );

            // The response status is not inspected, so a non-success reply still ends the call
            // normally.
            var response = await client.PostAsync(url, jsonBodyContent);
            // Blocks the calling thread for 1.5 s before returning, so tests issued back to back
            // start at least that far apart.
            Thread.Sleep(1500);
        }
    }
}
