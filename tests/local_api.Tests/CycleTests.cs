/*
 * Posts cycles to CycleStart and TriggerTest, then checks the stored events, the unidentified
 * faces, and the StartLoop and EndLoop messages that LoopListener screens receive. With isTest
 * false the reading comes from AlcotesterStandin; with isTest true it comes from the alcohol query
 * value. AlcotesterStandin's Reading and Commands are static, so tests reset what they change or
 * read counts before and after. Every settings change is undone in a finally block. Counts taken
 * before a cycle allow for rows that earlier tests left in the shared database.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using local_api.Models.Database;
using local_api.Models.Tablet;
using client_api.Hubs;
using local_api.Data.Alcotester;
using local_api.loopCycle;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.EntityFrameworkCore;
using Standins;

using static local_api.Tests.AppFixture;

namespace local_api.Tests;

/// <summary>
/// The test cycle: CycleStart, TriggerTest and the loop screens (jobs C, F, I).
/// </summary>
[Collection("app")]
public class CycleTests(AppFixture app)
{
    [Fact]
    public async Task KnownUserIsMeasuredByTheAlcotesterAndTheScreensAreTold()
    {
        var user = await AddUserAsync("cycle-alcotester");
        // The screen connects before the cycle; otherwise it would miss the messages sent during
        // it.
        await using var screen = await LoopListener.ConnectAsync();
        AlcotesterStandin.Reading = 0.25;
        try
        {
            // isTest is false, so the query's 0 is ignored and the reading 0.25 comes from
            // AlcotesterStandin.
            Assert.Equal(HttpStatusCode.OK, (await PostCycleAsync(false, 0, Face(user))).StatusCode);
        }
        finally
        {
            AlcotesterStandin.Reading = 0;
        }

        var passEvent = Assert.Single(await EventsOfAsync(user.Id));
        Assert.Equal(EventStatus.declined, passEvent.Status);
        Assert.Equal(0.25, passEvent.Alcohol);
        // Results leaves out EndLoop messages whose success is null, so exactly one message
        // carries the measurement.
        var end = Assert.Single(await AppFixture.WaitForAsync(() => Task.FromResult(screen.Results.ToList()), r => r.Count > 0));
        Assert.Contains(screen.Starts, s => s.GetProperty("name").GetString() == user.Name);
        Assert.Equal(0.25, end.GetProperty("value").GetDouble());
        Assert.False(end.GetProperty("accessAllow").GetBoolean());
        // Stopped, then polled until the cleaning is over.
        Assert.Contains(screen.Ends, e => e.GetProperty("cleaning").ValueKind == JsonValueKind.True);
        // This snapshot holds every command the alcotester has received so far, including earlier
        // tests' commands, so only presence is checked.
        var commands = AlcotesterStandin.Commands.ToArray();
        Assert.Contains(commands, c => c.Contains("stopTest"));
        Assert.Contains(commands, c => c.Contains("getStat"));
    }

    [Theory]
    [InlineData(0.0, EventStatus.accepted, true)]
    [InlineData(0.12, EventStatus.declined, false)]
    public async Task TestModeTakesTheReadingFromTheQuery(double alcohol, EventStatus status, bool allowed)
    {
        // The alcohol value is part of the id, so the two cases create different users.
        var user = await AddUserAsync($"cycle-test-mode-{alcohol}");
        await using var screen = await LoopListener.ConnectAsync();
        await PostCycleAsync(true, alcohol, Face(user));

        Assert.Equal(status, Assert.Single(await EventsOfAsync(user.Id)).Status);
        var end = await AppFixture.WaitForAsync(() => Task.FromResult(screen.Results.ToList()), r => r.Count > 0);
        Assert.Equal(allowed, Assert.Single(end).GetProperty("accessAllow").GetBoolean());
    }

    [Fact]
    public async Task UnknownFaceIsStoredAsUnidentifiedAndNoEventIsStored()
    {
        await using var screen = await LoopListener.ConnectAsync();
        // Taken before the cycle because unidentified rows from other tests stay in the table.
        int before;
        await using (var db = AppFixture.NewDbContext())
            before = await db.UnIdentifiedUser.CountAsync();

        // Empty Name and UserId, with Recognized left at its default, make the face unknown.
        await PostCycleAsync(true, 0, new FaceModel { Name = "", UserId = "", Image = Image, Temperature = 36.6 });

        await using (var db = AppFixture.NewDbContext())
            Assert.Equal(before + 1, await db.UnIdentifiedUser.CountAsync());
        var end = await AppFixture.WaitForAsync(() => Task.FromResult(screen.Results.ToList()), r => r.Count > 0);
        Assert.Contains(screen.Starts, s => !s.GetProperty("recognized").GetBoolean());
        // An unknown face gets no measurement, so its result carries 0.
        Assert.Equal(0, Assert.Single(end).GetProperty("value").GetDouble());
    }

    [Fact]
    public async Task SecondFaceOrTooEarlyPassStoresNoEvent()
    {
        var first = await AddUserAsync("cycle-two-faces-1");
        var second = await AddUserAsync("cycle-two-faces-2");
        // Two faces arrive in one request, and neither user gets an event.
        await PostCycleAsync(true, 0, Face(first), Face(second));

        var early = await AddUserAsync("cycle-too-early");
        await using (var db = AppFixture.NewDbContext())
        {
            // LastPassTime is set to now and UserTimeout is raised, so this pass falls inside the
            // timeout. UserTimeout is set back to 0 afterwards.
            await db.Users.Where(u => u.Id == early.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.LastPassTime, DateTime.UtcNow));
        }
        await SaveSettingsAsync(s => s.UserTimeout = 60000);
        try
        {
            await PostCycleAsync(true, 0, Face(early));
        }
        finally
        {
            await SaveSettingsAsync(s => s.UserTimeout = 0);
        }

        // The absence of an event cannot be polled, so the check waits a fixed 1.5 seconds.
        await Task.Delay(1500);
        await using var check = AppFixture.NewDbContext();
        Assert.False(await check.HistoryEvents.AnyAsync(e => e.UserId == first.Id || e.UserId == second.Id || e.UserId == early.Id));
    }

    [Fact]
    public async Task AnonymousModeStoresEveryPassUnderOneAnonymousUser()
    {
        await SaveSettingsAsync(s => s.AnonymousMode = true);
        try
        {
            await PostCycleAsync(true, 0, new FaceModel { Name = "", UserId = "", Image = Image });
            await PostCycleAsync(true, 0, new FaceModel { Name = "", UserId = "", Image = Image });
        }
        finally
        {
            await SaveSettingsAsync(s => s.AnonymousMode = false);
        }

        await using var db = AppFixture.NewDbContext();
        // SingleAsync asserts that both anonymous passes went to one user who is not removed.
        // EventsOfAsync then waits until both events are present.
        var anonymous = await db.Users.SingleAsync(u => u.Name == "Аноним Аноним Аноним" && u.Status != UserStatus.Removed);
        Assert.Equal(2, (await EventsOfAsync(anonymous.Id, 2)).Count);
    }

    [Fact]
    public async Task RoleOrExtraPropertyOnTheTurnstileListPassesWithoutATest()
    {
        var byRole = await AddUserAsync("cycle-role", role: "КАПИТАН");
        var byProperty = await AddUserAsync("cycle-property", extraProperty1: "Охрана");
        await SaveSettingsAsync(s => { s.OpenTurniketForRoles = ["КАПИТАН"]; s.OpenTurniketForExtraProperty1 = ["Охрана"]; });
        // Counting startTest commands before and after shows that neither pass started an
        // alcotester test.
        var startsBefore = AlcotesterStandin.Commands.Count(c => c.Contains("startTest"));
        try
        {
            // isTest is false, so without the two lists these passes would be measured by the
            // alcotester.
            await PostCycleAsync(false, 0, Face(byRole));
            await PostCycleAsync(false, 0, Face(byProperty));
        }
        finally
        {
            await SaveSettingsAsync(s => { s.OpenTurniketForRoles = []; s.OpenTurniketForExtraProperty1 = []; });
        }

        Assert.Equal(EventStatus.accepted, Assert.Single(await EventsOfAsync(byRole.Id)).Status);
        Assert.Equal(EventStatus.accepted, Assert.Single(await EventsOfAsync(byProperty.Id)).Status);
        Assert.Equal(startsBefore, AlcotesterStandin.Commands.Count(c => c.Contains("startTest")));
    }

    [Theory]
    [InlineData("http://127.0.0.1:9/cmd")]
    [InlineData("http://127.0.0.1:5101/missing")]
    public async Task NoReadingIsStoredAsErrorWhenUncompletedTestsAreKept(string alcotesterAddress)
    {
        // The id comes from the address length, 22 and 29 characters, so each case has its own
        // user.
        var user = await AddUserAsync($"cycle-no-reading-{alcotesterAddress.Length}");
        // TimeOut 1000 keeps the wait for a reading short, and SyncNoneCompleted true keeps the
        // failed pass as an event.
        await SaveSettingsAsync(s => { s.AlcotesterAddress = alcotesterAddress; s.TimeOut = 1000; s.SyncNoneCompleted = true; });
        try
        {
            Assert.Equal(HttpStatusCode.OK, (await PostCycleAsync(false, 0, Face(user))).StatusCode);
        }
        finally
        {
            // Restores the StandinHost address and the two other values for later tests.
            await SaveSettingsAsync(s => { s.AlcotesterAddress = $"http://127.0.0.1:{StandinHost.Alcotester}/cmd"; s.TimeOut = 10000; s.SyncNoneCompleted = false; });
        }

        var passEvent = Assert.Single(await EventsOfAsync(user.Id));
        Assert.Equal(EventStatus.error, passEvent.Status);
    }

    [Fact]
    public async Task StatusPollingGoesOnWhileTheAlcotesterAnswersAnError()
    {
        var hub = app.Services.GetRequiredService<IHubContext<SignalRHub, ILoopCycle>>();
        // GetAlcoStatus is called directly with a path the alcotester does not serve. After 3
        // seconds the polling task must still be running, neither finished nor faulted. If it did
        // fault, the exception text becomes the failure message.
        var polling = AlcoInteraction.GetAlcoStatus(0.1, hub, $"http://127.0.0.1:{StandinHost.Alcotester}/missing", NullLogger.Instance);
        await Task.WhenAny(polling, Task.Delay(3000));
        Assert.False(polling.IsCompleted, polling.Exception?.ToString());
    }

    [Fact]
    public async Task SecondRequestWhileACycleRunsIsAnswered429()
    {
        var user = await AddUserAsync("cycle-busy");
        // Not awaited, so the first cycle is still running when the second request arrives 300 ms
        // later.
        var running = PostCycleAsync(true, 0, Face(user));
        await Task.Delay(300);
        Assert.Equal((HttpStatusCode)429, (await PostCycleAsync(true, 0, Face(user))).StatusCode);
        // The first request still completes with 200 after the second one is rejected.
        Assert.Equal(HttpStatusCode.OK, (await running).StatusCode);
    }

    [Theory]
    [InlineData("", "00000000-0000-0000-0000-000000000001", EventStatus.accepted)]
    [InlineData("?alcohol=0.3", "00000000-0000-0000-0000-000000000001", EventStatus.declined)]
    [InlineData("?differentUser=true", "00000000-0000-0000-0000-000000000002", EventStatus.accepted)]
    [InlineData("?requestToAlco=true", "00000000-0000-0000-0000-000000000001", EventStatus.accepted)]
    public async Task TriggerTestRunsAScriptedCycleThroughTheApp(string query, string userId, EventStatus status)
    {
        int before;
        await using (var db = AppFixture.NewDbContext())
            before = await db.HistoryEvents.CountAsync(e => e.UserId == userId);

        var answer = await AppFixture.NewClient().GetStringAsync("/api/User/TriggerTest" + query);

        Assert.Contains("executed successfully", answer);
        var events = await EventsOfAsync(userId, before + 1);
        // Ordered by Id, the last event is the one this request stored.
        Assert.Equal(status, events.OrderBy(e => e.Id).Last().Status);
    }

    [Fact]
    public async Task TriggerTestWithSeveralFacesOrAnUnknownFaceStoresNoEvent()
    {
        int before;
        await using (var db = AppFixture.NewDbContext())
            before = await db.HistoryEvents.CountAsync();

        // Sends several faces, then an unknown face. Neither stores an event, and the unknown face
        // lands in UnIdentifiedUser.
        await AppFixture.NewClient().GetStringAsync("/api/User/TriggerTest?multipleUsers=true");
        await AppFixture.NewClient().GetStringAsync("/api/User/TriggerTest?isAnonym=true");

        // The absence of new events cannot be polled, so the test waits a fixed second.
        await Task.Delay(1000);
        await using var check = AppFixture.NewDbContext();
        Assert.Equal(before, await check.HistoryEvents.CountAsync());
        Assert.True(await check.UnIdentifiedUser.AnyAsync());
    }

    [Fact]
    public async Task LoopEndpointsAndHubMethodsReachEveryScreen()
    {
        await using var screen = await LoopListener.ConnectAsync();
        // Both listeners receive every message, including those the caller sends itself through
        // the hub.
        await using var caller = await LoopListener.ConnectAsync();
        var client = AppFixture.NewClient();

        (await client.PostAsJsonAsync("/api/Loop/StartLoop", new { recognized = true, name = "Сидоров", image = "AAAA", temperature = 36.6 })).EnsureSuccessStatusCode();
        (await client.PostAsJsonAsync("/api/Loop/EndLoop", new { success = true, accessAllow = true, value = 0.1 })).EnsureSuccessStatusCode();
        await caller.Connection.InvokeAsync("StartLoop", new FaceModel { Name = "Через хаб" });
        await caller.Connection.InvokeAsync("EndLoop", new { success = true, accessAllow = false, value = 0.4 });

        // Two EndLoop messages per listener make four in all.
        await AppFixture.WaitForAsync(() => Task.FromResult(screen.Ends.Count + caller.Ends.Count), n => n >= 4);
        // The HTTP messages come before the hub ones because each send is awaited in order.
        Assert.Equal(["Сидоров", "Через хаб"], screen.Starts.Select(s => s.GetProperty("name").GetString()));
        Assert.Equal([0.1, 0.4], screen.Ends.Select(e => e.GetProperty("value").GetDouble()));
        Assert.Equal(2, caller.Starts.Count);
    }
}
