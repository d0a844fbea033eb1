using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Standins;

/// <summary>
/// Stand-in for the central sync server's /api/Home calls: it keeps the complexes' info, the users
/// with their photos (a few of its own to start with), the pass events and the videos it is sent.
/// The newer complex info wins by ChangeTimeUtc; a user is handed out when the client lacks it or
/// holds an older change.
/// </summary>
public static class SyncServerStandin
{
    public record Upload(string Kind, JsonElement Body, string FileName, long Bytes);

    public static readonly ConcurrentDictionary<string, JsonObject> Complexes = new();
    public static readonly ConcurrentDictionary<string, JsonObject> Users = new();
    public static readonly ConcurrentQueue<JsonElement> Events = new();
    public static readonly ConcurrentQueue<Upload> Uploads = new();

    public static void Map(IEndpointRouteBuilder app)
    {
        // Change times to the microsecond, as a server that keeps them in a database holds them.
        foreach (var name in new[] { "Серверов Семён Семёнович", "Облачная Ольга Олеговна" })
            AddUser(Guid.NewGuid().ToString(), name, new DateTime(DateTime.UtcNow.Ticks / 10 * 10, DateTimeKind.Utc));

        app.MapGet("/", () => "sync server stand-in");

        app.MapPost("/api/Home/SyncComplexInfo", (JsonObject info) =>
        {
            var host = (string)info["HostName"]!;
            Complexes.TryGetValue(host, out var stored);
            if (stored is not null && ChangeTime(stored) > ChangeTime(info))
            {
                StandinHost.Print("sync", $"complex {host}: server info is newer");
                return Results.Json(new { ComplexInfo = stored, Winner = "server" }, StandinHost.AsWritten);
            }
            Complexes[host] = info;
            StandinHost.Print("sync", $"complex {host}: {info.ToJsonString()}");
            return Results.Json(new { ComplexInfo = info, Winner = "client" }, StandinHost.AsWritten);
        });

        app.MapGet("/api/Home/GetUserIdsWithChangedAt", () => Results.Json(
            Users.Values.Select(u => new { Id = (string)u["User"]!["Id"]!, ChangedAt = (DateTime)u["User"]!["ChangeTime"]! }),
            StandinHost.AsWritten));

        app.MapPost("/api/Home/SaveUserWithPhotos", (JsonObject user) =>
        {
            Users[(string)user["User"]!["Id"]!] = user;
            StandinHost.Print("sync", $"user saved: {user["User"]!.ToJsonString()}");
            return Results.Ok();
        });

        app.MapPost("/api/Home/SyncUsers", (Dictionary<string, DateTime> clientUsers) =>
        {
            var ids = Users.Values.Select(u => u["User"]!)
                .Where(u => !clientUsers.TryGetValue((string)u["Id"]!, out var changed) || (DateTime)u["ChangeTime"]! > changed.ToUniversalTime())
                .Select(u => (string)u["Id"]!).ToList();
            StandinHost.Print("sync", $"users to hand out: {string.Join(", ", ids)}");
            return ids.Count == 0 ? Results.Text("NoUsersToSync") : Results.Json(ids);
        });

        app.MapGet("/api/Home/GetUserWithPhotosById", (string userId) =>
            Users.TryGetValue(userId, out var user) ? Results.Json(user, StandinHost.AsWritten) : Results.NotFound());

        app.MapPost("/api/Home/SaveHistoryListNew", (JsonElement[] events) =>
        {
            foreach (var passEvent in events)
                Events.Enqueue(passEvent);
            StandinHost.Print("sync", $"events saved: {string.Join(", ", events.Select(e => e.GetProperty("InnerId")))}");
            return Results.Json(events.Select(_ => true));
        });

        app.MapPost("/api/Home/SaveEventWithVideo", (HttpRequest request) => SaveUploadAsync(request, "EventWithVideoRequestDto")).DisableAntiforgery();
        app.MapPost("/api/Home/SaveVideo", (HttpRequest request) => SaveUploadAsync(request, "videoEventDtoJson")).DisableAntiforgery();
    }

    public static JsonObject AddUser(string id, string name, DateTime changeTime, int status = 0)
    {
        var user = new JsonObject
        {
            ["User"] = new JsonObject
            {
                ["Id"] = id, ["Name"] = name, ["Sex"] = "male", ["Role"] = "МАТРОС", ["IdTerminal"] = "",
                ["ExtraProperty1"] = "", ["ExtraProperty2"] = "", ["ExtraProperty3"] = "",
                ["Status"] = status, ["ChangeTime"] = changeTime.ToUniversalTime()
            },
            ["ImagesWithNumber"] = new JsonArray(new JsonObject { ["Image"] = "/9j/4AAQSkZJRg==", ["Number"] = 1 })
        };
        Users[id] = user;
        return user;
    }

    private static DateTimeOffset ChangeTime(JsonObject info) =>
        info["ChangeTimeUtc"] is { } time ? (DateTimeOffset)time : DateTimeOffset.MinValue;

    private static async Task<IResult> SaveUploadAsync(HttpRequest request, string field)
    {
        var form = await request.ReadFormAsync();
        var file = form.Files.GetFile("file");
        if (!form.ContainsKey(field) || file is null)
            return Results.BadRequest($"{field} and file expected");
        var upload = new Upload(field, JsonDocument.Parse(form[field].ToString()).RootElement.Clone(), file.FileName, file.Length);
        Uploads.Enqueue(upload);
        StandinHost.Print("sync", $"{field} with {file.FileName} ({file.Length} bytes): {upload.Body}");
        return Results.Ok();
    }
}
