/*
 * Runs against the shared app from AppFixture and checks start-up and the HTTP surface. It covers
 * migrations and seeded roles, the registered hosted services, and the settings row that the first
 * DbManagerService pass fills from the alcotester. It also covers log in and log out, settings
 * reads and saves with their validation and role limits, turnstile properties, the Swagger
 * document and log shipping to Loki. The tests share one app through the "app" collection, so
 * tests that change data put it back afterwards. WaitForAsync polls until a condition holds,
 * because hosted services and the logger work in the background.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using local_api.Models.Database;
using local_api.Service;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Standins;

using static local_api.Tests.AppFixture;

namespace local_api.Tests;

/// <summary>
/// Start-up, log in, settings, Loki (jobs A, B, D, L).
/// </summary>
[Collection("app")]
public class StartupTests(AppFixture app)
{
    [Fact]
    public async Task StartUpMigratesSeedsAndRunsTheHostedServices()
    {
        await using var db = AppFixture.NewDbContext();
        Assert.NotEmpty(await db.Database.GetAppliedMigrationsAsync());
        // The seed creates 29 roles, so adding or removing a seeded role changes this count.
        Assert.Equal(29, await db.Roles.CountAsync());

        var hosted = app.Services.GetServices<IHostedService>().Select(s => s.GetType()).ToList();
        Assert.Contains(typeof(SyncServiceReborn), hosted);
        Assert.Contains(typeof(TcpNotificationHostedService), hosted);
        // The hosted SyncServiceReborn must be the very instance the container returns for
        // SyncServiceReborn, so code that resolves it directly reaches the running service.
        Assert.Contains(app.Services.GetRequiredService<SyncServiceReborn>(), app.Services.GetServices<IHostedService>());

        // DbManagerService's first pass stores the alcotester's data and the version.
        var settings = await WaitForAsync(async () =>
        {
            await using var check = AppFixture.NewDbContext();
            // A new context on each poll reads the values the background pass has saved, not ones
            // cached earlier; SingleAsync also requires exactly one settings row.
            return await check.AppSettings.SingleAsync();
        }, s => s.AlcotesterNumber == AlcotesterStandin.SerialNumber);
        Assert.Equal(AlcotesterStandin.ValidationDate, settings.DatePoverka);
        // The stored version must equal the text of Scripts/version.txt exactly, including any
        // trailing whitespace.
        Assert.Equal(File.ReadAllText("Scripts/version.txt"), settings.Version);
    }

    [Theory]
    [InlineData("admin", "Admin123!", "Admin")]
    [InlineData("operator", "Operator123!", "Operator")]
    public async Task SeededUsersLogInAndLogOut(string userName, string password, string role)
    {
        using var client = AppFixture.NewClient();
        var login = await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = userName, Password = password });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // The body is compared as a whole string, so the property order and casing of Status and
        // Role are part of what is checked.
        Assert.Equal($$"""{"Status":true,"Role":"{{role}}"}""", await login.Content.ReadAsStringAsync());
        Assert.Equal($$"""{"Status":true,"Role":"{{role}}"}""", await client.GetStringAsync("/api/Auth/IsLogin"));

        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/api/Auth/Logout", null)).StatusCode);
        // After logout the same client is no longer logged in, and Role comes back null.
        Assert.Equal("""{"Status":false,"Role":null}""", await client.GetStringAsync("/api/Auth/IsLogin"));
    }

    [Fact]
    public async Task AUserWithoutARoleLogsIn()
    {
        using (var scope = app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<IdentityUser>>();
            // The user is created only when it is absent, so a repeated run against the same
            // database does not fail on a duplicate name.
            if (await users.FindByNameAsync("norole") is null)
                Assert.True((await users.CreateAsync(new IdentityUser("norole"), "NoRole123!")).Succeeded);
        }
        using var client = AppFixture.NewClient();
        var login = await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = "norole", Password = "NoRole123!" });
        Assert.Equal(HttpStatusCode.OK, login.StatusCode);
        // A user with no role still logs in, and Role is null rather than an empty string.
        Assert.Equal("""{"Status":true,"Role":null}""", await login.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task LoginRefusesAWrongPasswordAnUnknownUserAndAnEmptyBody()
    {
        using var client = AppFixture.NewClient();
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = "operator", Password = "wrong" })).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized,
            (await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = "nobody", Password = "Admin123!" })).StatusCode);
        // A body without credentials gives a bad request rather than Unauthorized.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Auth/Login", new { })).StatusCode);
    }

    [Fact]
    public async Task AdminReadsAndSavesSettingsAndBadValuesAreRefused()
    {
        using var admin = await AppFixture.LoginAsync();
        // The settings read here are posted back whole, so each save below sends every field.
        var settings = (await admin.GetFromJsonAsync<Settings>("/api/Home/GetSettings"))!;

        settings.AliasName = "Проходная 1";
        Assert.Equal(HttpStatusCode.OK, (await admin.PostAsJsonAsync("/api/Home/SaveSettings", settings)).StatusCode);
        Assert.Equal("Проходная 1", (await admin.GetFromJsonAsync<Settings>("/api/Home/GetSettings"))!.AliasName);

        // 14999 must be refused. SyncInterval is then set back to 60000 so that the next save
        // fails only on the negative UserTimeout.
        settings.SyncInterval = 14999;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/Home/SaveSettings", settings)).StatusCode);
        settings.SyncInterval = 60000;
        settings.UserTimeout = -1;
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/Home/SaveSettings", settings)).StatusCode);

        var allowNewRole = await admin.GetFromJsonAsync<JsonElement>("/api/Home/GetAllowNewRole");
        // With the seeded settings allowNewRole is expected to be false.
        Assert.False(allowNewRole.GetProperty("allowNewRole").GetBoolean());
    }

    [Fact]
    public async Task OperatorReadsButMayNotSaveSettings()
    {
        using var operatorClient = await AppFixture.LoginAsync("operator", "Operator123!");
        var settings = (await operatorClient.GetFromJsonAsync<Settings>("/api/Home/GetSettings"))!;
        // Operator may read settings, but saving is Forbidden. A client that is not logged in gets
        // Unauthorized even for reading.
        Assert.Equal(HttpStatusCode.Forbidden, (await operatorClient.PostAsJsonAsync("/api/Home/SaveSettings", settings)).StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, (await AppFixture.NewClient().GetAsync("/api/Home/GetSettings")).StatusCode);
    }

    [Fact]
    public async Task TurnstilePropertiesAreSavedAndListedWithTheUsersValues()
    {
        await using (var db = AppFixture.NewDbContext())
        {
            // The user is written straight to the database so that its Role and ExtraProperty1
            // values exist for the lists read below.
            db.Users.Add(new User
            {
                Id = "turnstile-user", Name = "Петров Пётр Петрович", Sex = "male", IdTerminal = "", Role = "БОЦМАН",
                ExtraProperty1 = "Смена А", ChangeTime = DateTime.UtcNow
            });
            await db.SaveChangesAsync();
        }
        using var admin = await AppFixture.LoginAsync();
        var saved = await admin.PostAsJsonAsync("/api/Home/SaveTurniketProperties", new
        {
            ExtraProperty1 = new[] { "Смена А" }, ExtraProperty2 = Array.Empty<string>(),
            ExtraProperty3 = Array.Empty<string>(), Roles = new[] { "БОЦМАН" }
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        var list = await admin.GetFromJsonAsync<JsonElement>("/api/Home/GetExtraPropertyAndRolesList");
        Assert.Contains("Смена А", list.GetProperty("p1").GetProperty("extraProperty1").EnumerateArray().Select(e => e.GetString()));
        // selectedProperty1 must hold exactly the saved choice, while extraProperty1 only has to
        // contain the user's value, so Contains is used there.
        Assert.Equal(["Смена А"], list.GetProperty("p1").GetProperty("selectedProperty1").EnumerateArray().Select(e => e.GetString()));
        Assert.Contains("БОЦМАН", list.GetProperty("p4").GetProperty("roles").EnumerateArray().Select(e => e.GetString()));
        Assert.Equal(["БОЦМАН"], list.GetProperty("p4").GetProperty("selectedRoles").EnumerateArray().Select(e => e.GetString()));

        // Clears every selection again so that later tests in the shared app see them empty.
        await admin.PostAsJsonAsync("/api/Home/SaveTurniketProperties", new
        {
            ExtraProperty1 = Array.Empty<string>(), ExtraProperty2 = Array.Empty<string>(),
            ExtraProperty3 = Array.Empty<string>(), Roles = Array.Empty<string>()
        });
    }

    [Fact]
    public async Task SwaggerDocumentIsServed()
    {
        var document = await AppFixture.NewClient().GetFromJsonAsync<JsonElement>("/swagger/v1/swagger.json");
        // The presence of /api/Home/CycleStart under paths shows that the document lists the app's
        // routes.
        Assert.True(document.GetProperty("paths").TryGetProperty("/api/Home/CycleStart", out _));
    }

    [Fact]
    public void EntriesStillQueuedReachLokiWhenTheLoggerIsDisposed()
    {
        // The using block disposes the logger at once, long before a batch would be sent, so the
        // entry only arrives if dispose sends what is still queued.
        using (var logger = new LokiSinkSerilog.LokiLogger("test", "disposed", 10, address: $"http://127.0.0.1:{StandinHost.Loki}"))
            logger.Log("Information", "queued at dispose");
        Assert.Contains(LokiStandin.Entries, e => e.Labels.GetValueOrDefault("test") == "disposed" && e.Line == "queued at dispose");
    }

    /// <summary>
    /// Waits up to 75 seconds, one batch interval plus a margin, for any entry that carries an app
    /// label.
    /// </summary>
    [Fact]
    public async Task LogsReachLokiInABatchWithTheAppLabel()
    {
        // LokiLogger sends one batch a minute.
        var entry = await WaitForAsync(() => Task.FromResult(LokiStandin.Entries.FirstOrDefault(e => e.Labels.ContainsKey("app"))),
            e => e is not null, TimeSpan.FromSeconds(75));
        // Entries from the running app carry the label app = PlaceholderName.
        Assert.Equal("PlaceholderName", entry!.Labels["app"]);
    }
}
