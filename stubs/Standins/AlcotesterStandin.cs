using System.Text.Json;

namespace Standins;

/// <summary>
/// Stand-in for the alcotester's HTTP command interface at /cmd. A started test answers the reading
/// the device holds (configuration "Alcotester:Reading"), then the device cleans for a while before
/// getStat reports the end (code 4).
/// </summary>
public static class AlcotesterStandin
{
    public static double Reading;
    public static string SerialNumber = "SN-0001";
    public static string ValidationDate = "2026-01-15";
    public static TimeSpan CleaningTime = TimeSpan.FromSeconds(1);
    public static readonly System.Collections.Concurrent.ConcurrentQueue<string> Commands = new();
    private static DateTime _measuringUntil = DateTime.MinValue;

    public static void Map(IEndpointRouteBuilder app, IConfiguration configuration)
    {
        Reading = configuration.GetValue("Alcotester:Reading", 0.0);
        app.MapPost("/cmd", async (HttpRequest request) =>
        {
            using var body = await JsonDocument.ParseAsync(request.Body);
            var command = body.RootElement;
            Commands.Enqueue(command.GetRawText());
            StandinHost.Print("alcotester", command.GetRawText());

            if (command.TryGetProperty("startTest", out _))
            {
                _measuringUntil = DateTime.UtcNow + CleaningTime;
                return Results.Json(new { startTest = "On", Result = new[] { new { Code = 6, Result = Reading } } }, StandinHost.AsWritten);
            }
            if (command.TryGetProperty("method", out var method) && method.GetString() == "getStat")
                return Results.Json(new { AnalyzerStat = new { Code = DateTime.UtcNow < _measuringUntil ? 3 : 4 } }, StandinHost.AsWritten);
            if (command.TryGetProperty("cmdType", out var cmdType) && cmdType.GetString() == "getInf")
                return Results.Json(new { Analyzer = new { SN = SerialNumber, ValidationDate } }, StandinHost.AsWritten);
            return Results.Json(new { accepted = true });
        });
    }
}
