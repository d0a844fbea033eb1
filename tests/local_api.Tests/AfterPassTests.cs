/*
 * Drives full passes through CycleStart and checks what follows each stored event: a JSON line to
 * a TCP receiver the test opens, a recording linked to the event and posted to TelegramStandin
 * with the event's fields, and bytes written to a serial port that socat exposes as a
 * pseudo-terminal. Any setting a test switches on is switched back off in a finally block, because
 * the app and its database are shared by the whole collection.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Microsoft.EntityFrameworkCore;
using Standins;

namespace local_api.Tests;

/// <summary>
/// After a pass: TCP notification, video, Telegram, turnstile (job C, its second half).
/// </summary>
[Collection("app")]
public class AfterPassTests
{
    [Fact]
    public async Task StoredEventIsSentAsATcpLine()
    {
        // The receiver must listen before the pass so the app's notification finds it. Stopping it
        // in finally leaves the port closed for tests that expect no receiver.
        var listener = new TcpListener(IPAddress.Loopback, AppFixture.TcpPort);
        listener.Start();
        try
        {
            var user = await AppFixture.AddUserAsync("after-pass-tcp");
            await AppFixture.PostCycleAsync(true, 0.05, AppFixture.Face(user));

            // Only the first connection is read. WaitAsync throws TimeoutException if the app has
            // not connected within 10 seconds.
            using var peer = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
            var reader = new StreamReader(peer.GetStream());
            string? line;
            // Lines about other users are skipped. If the stream ends first, line is null and the
            // assertions below fail.
            do line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            while (line is not null && !line.Contains(user.Id));

            // The check matches raw JSON text, so the reading must be serialized exactly as 0.05.
            // Because isTest is true, that reading comes from the query.
            Assert.Contains("\"Alcohol\":0.05", line);
            Assert.Contains("\"ComplexName\":\"PlaceholderName\"", line);
        }
        finally
        {
            listener.Stop();
        }
    }

    [Fact]
    public async Task VideoIsLinkedAndSentToTelegramWhileNoTcpReceiverListens()
    {
        var user = await AppFixture.AddUserAsync("after-pass-video");
        // Telegram is on only while the cycle request runs, so passes in other tests are not
        // posted.
        await AppFixture.SaveSettingsAsync(s => s.EnableTelegram = true);
        try
        {
            await AppFixture.PostCycleAsync(true, 0.0, AppFixture.Face(user));
        }
        finally
        {
            await AppFixture.SaveSettingsAsync(s => s.EnableTelegram = false);
        }
        var passEvent = Assert.Single(await AppFixture.EventsOfAsync(user.Id));

        // HomeController looks for the recording 30 s after the pass.
        var video = await AppFixture.WaitForAsync(async () =>
        {
            // A new context on each poll makes every read query the database instead of returning
            // tracked entities. The 45-second limit leaves room past the 30-second delay.
            await using var db = AppFixture.NewDbContext();
            return await db.HistoryVideos.SingleOrDefaultAsync(v => v.HistoryEventId == passEvent.Id);
        }, v => v is not null, TimeSpan.FromSeconds(45));
        Assert.NotNull(video);
        // FileInfo.Length throws if nothing is at FilePath, so this checks both that the recording
        // exists and that it is not empty.
        Assert.True(new FileInfo(video.FilePath).Length > 0);

        var notification = await AppFixture.WaitForAsync(
            () => Task.FromResult(TelegramStandin.Received.FirstOrDefault(n => n.Event.GetProperty("IdCard").GetString() == user.Id)),
            n => n is not null);
        Assert.NotNull(notification);
        Assert.Equal(passEvent.Id, notification.Event.GetProperty("InnerId").GetInt32());
        // "Тестов" is the first word of the Name that AddUserAsync builds.
        Assert.Equal("Тестов", notification.Event.GetProperty("LastName").GetString());
        Assert.False(notification.Event.GetProperty("IsDrunkNotification").GetBoolean());
        Assert.True(notification.VideoBytes > 0);

        await using var check = AppFixture.NewDbContext();
        Assert.NotNull((await check.Users.SingleAsync(u => u.Id == user.Id)).LastPassTime);
    }

    [Fact]
    public async Task TurnstileOpensAndClosesForAPassingReadingOnly()
    {
        var written = Path.GetTempFileName();
        // socat copies everything the app writes to the pseudo-terminal linked at /dev/ttyUSB7
        // into the temp file. It works one way and appends, and raw mode with echo off keeps the
        // bytes unaltered.
        using var turnstile = Process.Start("socat", $"-u PTY,link=/dev/ttyUSB7,raw,echo=0 OPEN:{written},append");
        // The link must exist before the turnstile is enabled and the cycle tries to open the
        // port.
        await AppFixture.WaitForAsync(() => Task.FromResult(File.Exists("/dev/ttyUSB7")), exists => exists);
        await AppFixture.SaveSettingsAsync(s => { s.EnableTurniket = true; s.AlcoMaxValueToOpenTurniket = 0; });
        try
        {
            await AppFixture.PostCycleAsync(true, 0.0, AppFixture.Face(await AppFixture.AddUserAsync("turnstile-sober")));
            var bytes = await AppFixture.WaitForAsync(() => File.ReadAllBytesAsync(written), b => b.Length >= 8);
            // These are the exact eight bytes for one passing reading, open followed by close, in
            // this order.
            Assert.Equal(new byte[] { 0xA0, 0x01, 0x01, 0xA2, 0xA0, 0x01, 0x00, 0xA1 }, bytes);

            await AppFixture.PostCycleAsync(true, 0.2, AppFixture.Face(await AppFixture.AddUserAsync("turnstile-drunk")));
            // The absence of output cannot be polled, so the test waits a fixed 4.5 seconds and
            // expects no byte beyond the first eight.
            await Task.Delay(4500);
            Assert.Equal(8, (await File.ReadAllBytesAsync(written)).Length);
        }
        finally
        {
            await AppFixture.SaveSettingsAsync(s => s.EnableTurniket = false);
            turnstile.Kill();
        }
    }
}
