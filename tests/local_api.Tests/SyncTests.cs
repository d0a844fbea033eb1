/*
 * Drives synchronisation with the central server through /api/User/ForcedSync and checks the
 * effects on both sides: the local database, SyncServerStandin and TerminalStandin. WithSyncAsync
 * turns sync on for one test body and turns it off again in finally, so other tests run with sync
 * off. SyncUntilAsync keeps forcing a sync and reading the database until a condition holds or 30
 * seconds pass. Each test works on its own data, made distinct with new GUIDs, names or event ids,
 * because all tests share one app and one SyncServerStandin.
 */
using System.Net;
using System.Text.Json;
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Standins;

namespace local_api.Tests;

/// <summary>
/// Synchronisation with the central server (job G), started by ForcedSync.
/// </summary>
[Collection("app")]
public class SyncTests(AppFixture app)
{
    /// <summary>
    /// Logs in afresh for each call and only checks that the request was accepted with 200.
    /// </summary>
    private static async Task ForcedSyncAsync()
    {
        using var admin = await AppFixture.LoginAsync();
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsync("/api/User/ForcedSync", null)).StatusCode);
    }

    private static async Task WithSyncAsync(Func<Task> run, bool newSync = false)
    {
        // EnableSync and EnableUsersSync both go on. newSync chooses between the two sync paths
        // through NewSyncEnabled, and the upload Kind tells them apart: videoEventDtoJson or
        // EventWithVideoRequestDto.
        await AppFixture.SaveSettingsAsync(s => { s.EnableSync = true; s.EnableUsersSync = true; s.NewSyncEnabled = newSync; });
        try
        {
            await run();
        }
        finally
        {
            // This runs in finally, so a failing assertion inside run still leaves sync off for
            // the next test.
            await AppFixture.SaveSettingsAsync(s => { s.EnableSync = false; s.EnableUsersSync = false; s.NewSyncEnabled = false; });
        }
    }

    private static async Task<HistoryVideo> AddVideoAsync(int eventId, bool fileExists = true)
    {
        // A unique temp path per call keeps the videos of different tests apart, and the upload is
        // later found by this file name.
        var path = Path.Combine(Path.GetTempPath(), $"sync-video-{Guid.NewGuid():N}.mp4");
        // With fileExists false the row points to a path that is never written, which gives a
        // video whose file is missing.
        if (fileExists)
            await File.WriteAllBytesAsync(path, [0, 0, 0, 24, 102, 116, 121, 112]);
        await using var db = AppFixture.NewDbContext();
        var video = new HistoryVideo { HistoryEventId = eventId, FilePath = path, VideoDateTime = DateTime.UtcNow };
        db.HistoryVideos.Add(video);
        await db.SaveChangesAsync();
        return video;
    }

    /// <summary>
    /// ForcedSync answers before its sync ends and is skipped while another runs, so it is asked
    /// again until the database shows the result.
    /// </summary>
    private static async Task<T?> SyncUntilAsync<T>(Func<Data.Database.ApplicationDbContext, Task<T?>> read, Func<T?, bool> done) =>
        await AppFixture.WaitForAsync(async () =>
        {
            await ForcedSyncAsync();
            // A short pause gives the sync started by this call time to write before the read.
            await Task.Delay(300);
            await using var db = AppFixture.NewDbContext();
            // A new context on each attempt makes every read see the rows as they are now.
            return await read(db);
        }, done, TimeSpan.FromSeconds(30));

    [Fact]
    public async Task ForcedSyncSendsUsersAndEventsAndPullsTheServerUsers()
    {
        var local = await AppFixture.AddUserAsync("sync-local");
        var passEvent = await AppFixture.AddEventAsync(local.Id);
        var serverId = Guid.NewGuid().ToString();
        // This user exists only on the server and is meant to be pulled down by the sync.
        SyncServerStandin.AddUser(serverId, "Серверный Савва Саввич", DateTime.UtcNow);

        await WithSyncAsync(async () =>
        {
            var pulled = await SyncUntilAsync(db => db.Users.Include(u => u.Photos).SingleOrDefaultAsync(u => u.Id == serverId), u => u is not null);
            Assert.Equal("Серверный Савва Саввич", pulled!.Name);
            // The pulled user arrives with one photo and is registered on the terminal under its
            // server id.
            Assert.Single(pulled.Photos!);
            Assert.Equal(serverId, TerminalStandin.Persons[pulled.IdTerminal].PersonId);

            // Polls until the event is marked Synchronized, which the sync does after sending it.
            var sent = await SyncUntilAsync(db => db.HistoryEvents.SingleAsync(e => e.Id == passEvent.Id)!, e => e!.Synchronized);
            Assert.True(sent!.Synchronized);
        });

        // Checked after sync is off again: the event reached the server with its local Id as
        // InnerId and with PlaceholderName as Client.HostName.
        Assert.Contains(SyncServerStandin.Events, e => e.GetProperty("InnerId").GetInt32() == passEvent.Id
            && e.GetProperty("Client").GetProperty("HostName").GetString() == "PlaceholderName");
        Assert.True(SyncServerStandin.Users.ContainsKey(local.Id));
        await using var db = AppFixture.NewDbContext();
        Assert.True((await db.Users.SingleAsync(u => u.Id == local.Id)).Synchronized);
    }

    [Fact]
    public async Task ComplexInfoOfTheNewerSideWins()
    {
        await WithSyncAsync(async () =>
        {
            await ForcedSyncAsync();
            // The first sync sends the complex settings keyed by host name. TimeOut 10000 is the
            // value the other tests rely on.
            var sent = await AppFixture.WaitForAsync(() => Task.FromResult(SyncServerStandin.Complexes.GetValueOrDefault("PlaceholderName")), c => c is not null);
            Assert.Equal(10000, (int)sent!["TimeOut"]!);

            // Editing the stored complex in place, with a ChangeTimeUtc five minutes ahead, makes
            // the server copy newer. The next sync should then copy TimeOut and SyncInterval into
            // the local settings.
            sent["TimeOut"] = 12345;
            sent["SyncInterval"] = 30000;
            sent["ChangeTimeUtc"] = DateTimeOffset.UtcNow.AddMinutes(5);
            var applied = await SyncUntilAsync(db => db.AppSettings.SingleAsync()!, s => s!.TimeOut == 12345);
            Assert.Equal(30000, applied!.SyncInterval);
        });
        // Puts the default values back once sync is off, for later tests.
        await AppFixture.SaveSettingsAsync(s => { s.TimeOut = 10000; s.SyncInterval = 60000; });
    }

    [Fact]
    public async Task ServerChangesAndRemovalsReachTheLocalUserAndTheTerminal()
    {
        var id = Guid.NewGuid().ToString();
        // The same id is added again below with later change times, so each later copy is the
        // newer server version.
        SyncServerStandin.AddUser(id, "Менялов Марк Маркович", DateTime.UtcNow);
        await WithSyncAsync(async () =>
        {
            var added = await SyncUntilAsync(db => db.Users.SingleOrDefaultAsync(u => u.Id == id), u => u is not null);

            SyncServerStandin.AddUser(id, "Менялов Марк Петрович", DateTime.UtcNow.AddSeconds(5));
            var renamed = await SyncUntilAsync(db => db.Users.SingleAsync(u => u.Id == id)!, u => u!.Name == "Менялов Марк Петрович");
            // A rename gives the user a new terminal id: the new id holds the new name and the old
            // id is gone.
            Assert.Equal("Менялов Марк Петрович", TerminalStandin.Persons[renamed!.IdTerminal].Name);
            Assert.False(TerminalStandin.Persons.ContainsKey(added!.IdTerminal));

            // Status Removed coming from the server marks the local user Removed and deletes the
            // person from the terminal.
            SyncServerStandin.AddUser(id, "Менялов Марк Петрович", DateTime.UtcNow.AddSeconds(10), (int)UserStatus.Removed);
            var removed = await SyncUntilAsync(db => db.Users.SingleAsync(u => u.Id == id)!, u => u!.Status == UserStatus.Removed);
            Assert.Equal(UserStatus.Removed, removed!.Status);
            Assert.False(TerminalStandin.Persons.ContainsKey(renamed.IdTerminal));
        });
    }

    [Fact]
    public async Task VideosFollowTheirEventsAndAVideoWithoutItsFileIsRemoved()
    {
        var user = await AppFixture.AddUserAsync("sync-videos");
        var video = await AddVideoAsync((await AppFixture.AddEventAsync(user.Id)).Id);
        // The second video's file is never written.
        var lost = await AddVideoAsync((await AppFixture.AddEventAsync(user.Id)).Id, fileExists: false);

        await WithSyncAsync(async () =>
        {
            // Waits until the first video has been sent and marked Synchronized.
            await SyncUntilAsync(db => db.HistoryVideos.SingleAsync(v => v.Id == video.Id)!, v => v!.Synchronized);
            // Videos go after their events: a second pass sends those whose events went in the first.
            Assert.Null(await SyncUntilAsync(db => db.HistoryVideos.SingleOrDefaultAsync(v => v.Id == lost.Id), v => v is null));
        });

        // Exactly one upload carries this file name, so the video was sent only once.
        var upload = Assert.Single(SyncServerStandin.Uploads, u => u.FileName == Path.GetFileName(video.FilePath));
        Assert.Equal("videoEventDtoJson", upload.Kind);
        Assert.Equal(video.HistoryEventId, upload.Body.GetProperty("HistoryVideo").GetProperty("HistoryEventId").GetInt32());
        // The received size equals the eight bytes AddVideoAsync wrote.
        Assert.Equal(8, upload.Bytes);
    }

    [Fact]
    public async Task NewSyncSendsEachEventWithItsVideo()
    {
        var user = await AppFixture.AddUserAsync("sync-new");
        var passEvent = await AppFixture.AddEventAsync(user.Id);
        var video = await AddVideoAsync(passEvent.Id);

        await WithSyncAsync(async () =>
        {
            // With NewSyncEnabled on, the video goes to the server together with its event in one
            // request.
            var sent = await SyncUntilAsync(db => db.HistoryVideos.SingleAsync(v => v.Id == video.Id)!, v => v!.Synchronized);
            Assert.True(sent!.Synchronized);
        }, newSync: true);

        var upload = Assert.Single(SyncServerStandin.Uploads, u => u.FileName == Path.GetFileName(video.FilePath));
        Assert.Equal("EventWithVideoRequestDto", upload.Kind);
        // The upload body carries the event itself under Event, keyed by InnerId, and the event
        // row is marked Synchronized as well.
        Assert.Equal(passEvent.Id, upload.Body.GetProperty("Event").GetProperty("InnerId").GetInt32());
        await using var db = AppFixture.NewDbContext();
        Assert.True((await db.HistoryEvents.SingleAsync(e => e.Id == passEvent.Id)).Synchronized);
    }

    [Fact]
    public async Task SyncAllSettingsSendEverythingAgain()
    {
        var user = await AppFixture.AddUserAsync("sync-all");
        var passEvent = await AppFixture.AddEventAsync(user.Id);
        await using (var db = AppFixture.NewDbContext())
        {
            // Both rows are marked synchronized first, so only the sync-all reset can turn them
            // false again.
            await db.Users.Where(u => u.Id == user.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.Synchronized, true));
            await db.HistoryEvents.Where(e => e.Id == passEvent.Id).ExecuteUpdateAsync(e => e.SetProperty(x => x.Synchronized, true));
        }
        var configuration = app.Services.GetRequiredService<IConfiguration>();
        // The flags are set in the live IConfiguration for this one call and set back to false in
        // finally.
        configuration["AppSettings:SyncAllUsers"] = configuration["AppSettings:SyncAllHistory"] = "true";
        try
        {
            // Only its settings are off: the flags are reset before the sync, which then does nothing.
            await ForcedSyncAsync();
        }
        finally
        {
            configuration["AppSettings:SyncAllUsers"] = configuration["AppSettings:SyncAllHistory"] = "false";
        }

        await using var check = AppFixture.NewDbContext();
        // Both rows end up false: the reset ran even with sync off, and nothing sent them again.
        Assert.False((await check.Users.SingleAsync(u => u.Id == user.Id)).Synchronized);
        Assert.False((await check.HistoryEvents.SingleAsync(e => e.Id == passEvent.Id)).Synchronized);
    }
}
