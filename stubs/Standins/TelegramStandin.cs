using System.Collections.Concurrent;
using System.Text.Json;

namespace Standins;

/// <summary>
/// Stand-in for the Telegram notification API: keeps each event posted with its video (multipart:
/// the event as JSON and the file) and stores the video under the temp folder.
/// </summary>
public static class TelegramStandin
{
    public record Notification(JsonElement Event, string VideoPath, long VideoBytes);

    public static readonly ConcurrentQueue<Notification> Received = new();

    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/notify", async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var eventJson = form.Where(f => f.Key != "file").Select(f => f.Value.ToString()).FirstOrDefault();
            var file = form.Files.GetFile("file");
            if (eventJson is null || file is null)
                return Results.BadRequest("event and video expected");

            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "telegram-standin")).FullName;
            var path = Path.Combine(folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}_{Path.GetFileName(file.FileName)}");
            await using (var stream = File.Create(path))
                await file.CopyToAsync(stream);
            var notification = new Notification(JsonDocument.Parse(eventJson).RootElement.Clone(), path, file.Length);
            Received.Enqueue(notification);
            StandinHost.Print("telegram", $"{eventJson} video {path} ({file.Length} bytes)");
            return Results.Ok();
        }).DisableAntiforgery();
    }
}
