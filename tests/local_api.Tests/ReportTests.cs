/*
 * Fills the shared database with users and events, asks the report endpoints for JSON and xlsx
 * files, and reads the rows with ClosedXML. Rows are filtered to the test's own user, so rows from
 * other tests don't matter. The xlsx report is also checked as a mail delivered to SmtpStandin and
 * as a JSON line with the file in base64 sent to a TcpListener. Further tests cover which
 * endpoints refuse anonymous clients, the complex name and alcotester details, and the worked-time
 * sums.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using ClosedXML.Excel;
using local_api.Models.Database;
using Microsoft.EntityFrameworkCore;
using Standins;

namespace local_api.Tests;

/// <summary>
/// Reports, report by mail and over TCP, worked time, report download (jobs H, F).
/// </summary>
[Collection("app")]
public class ReportTests
{
    /// <summary>
    /// The report rows of one user: RecordId, CardId, Name, Role, Temperature, Alcohol, DateTime, Status.
    /// </summary>
    private static List<string[]> RowsOf(byte[] xlsx, string userId)
    {
        // Fails the test unless the first row holds exactly these eight headers. Later rows are
        // kept only when column 2 equals userId, each as the text of its eight cells.
        using var workbook = new XLWorkbook(new MemoryStream(xlsx));
        var sheet = workbook.Worksheet(1);
        Assert.Equal(["RecordId", "CardId", "Name", "Role", "Temperature", "Alcohol", "DateTime", "Status"],
            sheet.Row(1).Cells(1, 8).Select(c => c.GetString()));
        return sheet.RowsUsed().Skip(1).Where(r => r.Cell(2).GetString() == userId)
            .Select(r => r.Cells(1, 8).Select(c => c.GetString()).ToArray()).ToList();
    }

    [Fact]
    public async Task JsonReportListsThePeriodsEventsWithoutRemovedUsers()
    {
        var user = await AppFixture.AddUserAsync("report-json");
        var removed = await AppFixture.AddUserAsync("report-json-removed");
        // Fixed 2020 dates keep these events apart from the events other tests store for today.
        var first = await AppFixture.AddEventAsync(user.Id, new DateTime(2020, 5, 1, 8, 0, 0, DateTimeKind.Utc));
        var second = await AppFixture.AddEventAsync(user.Id, new DateTime(2020, 5, 1, 17, 0, 0, DateTimeKind.Utc), 0.3, EventStatus.declined);
        await AppFixture.AddEventAsync(removed.Id, new DateTime(2020, 5, 1, 9, 0, 0, DateTimeKind.Utc));
        await using (var db = AppFixture.NewDbContext())
            await db.Users.Where(u => u.Id == removed.Id).ExecuteUpdateAsync(u => u.SetProperty(x => x.Status, UserStatus.Removed));
        using var admin = await AppFixture.LoginAsync();

        // Passing new JsonSerializerOptions() sends Start and End under their declared names,
        // instead of the camel case PostAsJsonAsync uses by default.
        var report = await admin.PostAsJsonAsync("/api/Report/GetJsonReport",
            new { Start = new DateTime(2020, 5, 1, 0, 0, 0, DateTimeKind.Utc), End = new DateTime(2020, 5, 2, 0, 0, 0, DateTimeKind.Utc) },
            new JsonSerializerOptions());
        var rows = await report.Content.ReadFromJsonAsync<JsonElement[]>();
        // Only the two events of the live user come back, in order; the removed user's 09:00 event
        // is left out.
        Assert.Equal([first.Id, second.Id], rows!.Select(r => r.GetProperty("recordId").GetInt32()));
        Assert.Equal(user.Name, rows[1].GetProperty("name").GetString());
        Assert.Equal(0.3, rows[1].GetProperty("alcohol").GetDouble());

        // A period with no events is answered with 400 and this message, not with an empty list.
        var empty = await admin.PostAsJsonAsync("/api/Report/GetJsonReport", new { Start = new DateTime(2019, 1, 1), End = new DateTime(2019, 1, 2) }, new JsonSerializerOptions());
        Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
        Assert.Equal("По заданным параметрам записей не найдено", await empty.Content.ReadAsStringAsync());
        using var operatorClient = await AppFixture.LoginAsync("operator", "Operator123!");
        // A logged-in operator is refused with 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsJsonAsync("/api/Report/GetJsonReport", new { })).StatusCode);
    }

    [Fact]
    public async Task XlsxReportHoldsTodaysEventsAndIsDownloadedMailedAndSentOverTcp()
    {
        var user = await AppFixture.AddUserAsync("report-xlsx");
        var accepted = await AppFixture.AddEventAsync(user.Id, DateTime.UtcNow);
        var declined = await AppFixture.AddEventAsync(user.Id, DateTime.UtcNow, 0.45, EventStatus.declined);
        // Two days old, so it falls outside today's period.
        await AppFixture.AddEventAsync(user.Id, DateTime.UtcNow.AddDays(-2));
        using var admin = await AppFixture.LoginAsync();
        var period = new { Start = DateTime.Today, End = DateTime.Today.AddDays(1) };

        // Without mail settings a mail request is answered as well.
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/Report/GetXslxReport", new { period.Start, period.End, SendMail = true })).StatusCode);

        var download = await admin.PostAsJsonAsync("/api/Report/GetXslxReport", period);
        // The file name carries the local date as day-month-year.
        Assert.Equal($"Report_{DateTime.Now:dd-MM-yyyy}.xlsx", download.Content.Headers.ContentDisposition!.FileName);
        var rows = RowsOf(await download.Content.ReadAsByteArrayAsync(), user.Id);
        Assert.Equal([accepted.Id.ToString(), declined.Id.ToString()], rows.Select(r => r[0]));
        // The range [1..6] takes CardId, Name, Role, Temperature and Alcohol from the second row;
        // Status is at index 7.
        Assert.Equal([user.Id, user.Name, user.Role, "36.6", "0.45"], rows[1][1..6]);
        Assert.Equal("declined", rows[1][7]);

        // The SMTP settings point at StandinHost.Smtp. Only the address is cleared afterwards.
        await AppFixture.SaveSettingsAsync(s =>
        {
            s.SmtpServerAddress = "localhost"; s.SmtpServerPort = StandinHost.Smtp; s.SmtpServerUser = "checkpoint@example.local";
            s.SmtpServerPass = "secret"; s.SmtpServerSendTo = "chief@example.local";
        });
        try
        {
            var mailed = await admin.PostAsJsonAsync("/api/Report/GetXslxReport", new { period.Start, period.End, SendMail = true });
            Assert.Equal(HttpStatusCode.OK, mailed.StatusCode);
            // When mailing, the file goes in the mail and the response body is empty.
            Assert.Empty(await mailed.Content.ReadAsByteArrayAsync());
        }
        finally
        {
            await AppFixture.SaveSettingsAsync(s => s.SmtpServerAddress = "");
        }
        // Polls the mails SmtpStandin has received; the last one is the report sent above.
        var mail = await AppFixture.WaitForAsync(() => Task.FromResult(SmtpStandin.Mails.LastOrDefault()), m => m is not null);
        Assert.Equal(["chief@example.local"], mail!.To);
        var (name, content) = Assert.Single(mail.Attachments);
        Assert.Equal($"Report_{DateTime.Now:dd-MM-yyyy}.xlsx", name);
        Assert.Equal(2, RowsOf(content, user.Id).Count);

        // The listener opens only now, so the report requests above had no TCP receiver.
        var listener = new TcpListener(IPAddress.Loopback, AppFixture.TcpPort);
        listener.Start();
        try
        {
            // Not awaited, because the app connects to the listener while the request is still
            // running.
            var overTcp = admin.PostAsJsonAsync("/api/Report/GetXslxReport", new { Start = new DateTime(2000, 1, 1), End = DateTime.Today.AddDays(1) });
            string? line;
            do
            {
                // Each connection is read for its first line and then disposed. Connections
                // without fileData, such as pass notifications, are skipped.
                using var peer = await listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10));
                line = await new StreamReader(peer.GetStream()).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
            }
            while (line is null || !line.Contains("fileData"));
            Assert.Equal(HttpStatusCode.OK, (await overTcp).StatusCode);
            var message = JsonDocument.Parse(line).RootElement;
            // The file sent over TCP has the same name as the mailed attachment.
            Assert.Equal(name, message.GetProperty("fileName").GetString());
            Assert.Equal(2, RowsOf(Convert.FromBase64String(message.GetProperty("fileData").GetString()!), user.Id).Count);
        }
        finally
        {
            listener.Stop();
        }
    }

    /// <summary>
    /// Each of these endpoints answers 401 to a client without a login cookie.
    /// </summary>
    [Theory]
    [InlineData("/api/Notifications/GetXslxReport")]
    [InlineData("/api/User/DownloadReport")]
    [InlineData("/api/User/TestTimeManagment")]
    [InlineData("/api/User/FixEmptyIdTerminalUsers")]
    [InlineData("/api/User/GetImageForUser?id=00000000-0000-0000-0000-000000000001")]
    [InlineData("/api/User/GetImageForAnonym?id=1")]
    public async Task ReportsPhotosAndTheTerminalFixNeedALogin(string url) =>
        Assert.Equal(HttpStatusCode.Unauthorized, (await AppFixture.NewClient().GetAsync(url)).StatusCode);

    [Fact]
    public async Task ReportDownloadsComplexNameAndReportDetailsAreServed()
    {
        var user = await AppFixture.AddUserAsync("report-download");
        await AppFixture.AddEventAsync(user.Id, DateTime.UtcNow);
        using var admin = await AppFixture.LoginAsync();
        var client = AppFixture.NewClient();

        Assert.Single(RowsOf(await admin.GetByteArrayAsync("/api/Notifications/GetXslxReport"), user.Id));
        var download = await admin.GetAsync("/api/User/DownloadReport");
        // The name is read from the filename* parameter, which carries non-ASCII text such as
        // Отчет.
        Assert.Equal($"Отчет_{DateTime.Now:dd-MM-yyyy}.xlsx", download.Content.Headers.ContentDisposition!.FileNameStar);
        Assert.Single(RowsOf(await download.Content.ReadAsByteArrayAsync(), user.Id));

        // An anonymous client gets both the complex name and the details.
        Assert.Equal("PlaceholderName", await client.GetStringAsync("/api/Notifications/GetComplexName"));
        var details = await client.GetFromJsonAsync<JsonElement>("/api/Notifications/GetReportDetails");
        // Compared with the static values of AlcotesterStandin, so it still matches a serial
        // number that another test changed.
        Assert.Equal(AlcotesterStandin.SerialNumber, details.GetProperty("alcotesterNumber").GetString());
        Assert.Equal(AlcotesterStandin.ValidationDate, details.GetProperty("datePoverka").GetString());
    }

    [Fact]
    public async Task WorkedTimeSumsFirstToLastEventOfEachDay()
    {
        var user = await AppFixture.AddUserAsync("worked-time");
        var today = DateTime.UtcNow.Date;
        // Each day's hours run from its first to its last event, ignoring the ones between. Two
        // days ago 08:00 to 17:00 gives 9, yesterday 09:00 to 12:30 gives 3.5, and today 01:00 to
        // 10:00 gives 9.
        foreach (var time in new[] { today.AddDays(-2).AddHours(8), today.AddDays(-2).AddHours(12), today.AddDays(-2).AddHours(17),
                     today.AddDays(-1).AddHours(9), today.AddDays(-1).AddHours(12.5), today.AddHours(1), today.AddHours(10) })
            await AppFixture.AddEventAsync(user.Id, time);
        using var client = await AppFixture.LoginAsync();

        async Task<double> HoursAsync(string query) =>
            (await client.GetFromJsonAsync<JsonElement[]>("/api/User/TestTimeManagment" + query))!
            .Single(r => r.GetProperty("userId").GetString() == user.Id).GetProperty("hours").GetDouble();

        // The expected numbers show that today's 9 hours are not counted. The week gives 9 + 3.5 =
        // 12.5, the day gives yesterday's 3.5, and no period gives the same result as the week.
        Assert.Equal(12.5, await HoursAsync("?inputPeriod=week"));
        Assert.Equal(3.5, await HoursAsync("?inputPeriod=day"));
        Assert.Equal(12.5, await HoursAsync(""));
    }
}
