using System.Collections.Concurrent;
using System.Text.Json;

namespace Standins;

/// <summary>
/// Stand-in for the face terminal's person API. It holds persons under ids of its own, a new one
/// for every add; it refuses to add a personId it already holds or a person without a face image,
/// and to delete ids it does not hold.
/// </summary>
public static class TerminalStandin
{
    public record Person(string TerminalId, string PersonId, string Name, string Gender, int Images);

    public static readonly ConcurrentDictionary<string, Person> Persons = new();
    private static int _lastId;

    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapPost("/api/v1/face/addPerson", async (HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            var personId = body.GetProperty("personId").GetString()!;
            var images = body.GetProperty("imageContents").GetArrayLength();
            if (images == 0)
                return Answer(2, "no face image", null);
            if (Persons.Values.Any(p => p.PersonId == personId))
                return Answer(1, $"person {personId} exists", null);

            var person = new Person($"T{Interlocked.Increment(ref _lastId):D6}", personId,
                body.GetProperty("name").GetString() ?? "", body.GetProperty("gender").GetString() ?? "", images);
            Persons[person.TerminalId] = person;
            return Answer(0, $"added {person}", person.TerminalId);
        });

        app.MapPost("/api/v1/face/deletePerson", async (HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            return Delete([body.GetProperty("personId").GetString()!]);
        });

        app.MapPost("/api/v1/face/deleteMultiPerson", async (HttpRequest request) =>
        {
            var body = (await JsonDocument.ParseAsync(request.Body)).RootElement;
            return Delete(body.GetProperty("personIds").EnumerateArray().Select(p => p.GetProperty("personId").GetString() ?? "").ToList());
        });
    }

    private static IResult Delete(List<string> terminalIds)
    {
        var missing = terminalIds.Where(id => !Persons.ContainsKey(id)).ToList();
        if (missing.Count > 0)
            return Answer(1, $"not held: {string.Join(", ", missing)}", null);
        foreach (var id in terminalIds)
            Persons.TryRemove(id, out _);
        return Answer(0, $"deleted {string.Join(", ", terminalIds)}", null);
    }

    private static IResult Answer(int status, string message, string? terminalId)
    {
        StandinHost.Print("terminal", $"{message}; persons: {string.Join(", ", Persons.Values.Select(p => $"{p.TerminalId}={p.Name}"))}");
        return Results.Json(new { status, msg = message, data = new { PersonId = terminalId } }, StandinHost.AsWritten);
    }
}
