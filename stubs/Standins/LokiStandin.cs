using System.Collections.Concurrent;
using System.Text.Json;

namespace Standins;

/// <summary>
/// Stand-in for Loki: answers the labels probe with the labels it has been pushed and keeps each
/// pushed stream.
/// </summary>
public static class LokiStandin
{
    public record Entry(Dictionary<string, string> Labels, string Timestamp, string Line);

    public static readonly ConcurrentQueue<Entry> Entries = new();

    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("/loki/api/v1/labels", () => Results.Json(new
        {
            status = "success",
            data = Entries.SelectMany(e => e.Labels.Keys).Distinct().ToArray()
        }));

        app.MapPost("/loki/api/v1/push", async (HttpRequest request) =>
        {
            // Only a JSON body is read here, unlike Loki, which also accepts snappy-compressed
            // protobuf pushes.
            using var body = await JsonDocument.ParseAsync(request.Body);
            foreach (var stream in body.RootElement.GetProperty("streams").EnumerateArray())
            {
                var labels = stream.GetProperty("stream").Deserialize<Dictionary<string, string>>()!;
                foreach (var value in stream.GetProperty("values").EnumerateArray())
                {
                    var entry = new Entry(labels, value[0].GetString()!, value[1].GetString()!);
                    Entries.Enqueue(entry);
                    StandinHost.Print("loki", $"{string.Join(",", labels.Select(l => $"{l.Key}={l.Value}"))} {entry.Line}");
                }
            }
            return Results.NoContent();
        });
    }
}
