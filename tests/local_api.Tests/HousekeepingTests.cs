/*
 * Checks the network-address endpoint against RouterStandin, and the housekeeping done by
 * DbManagerService.Initialize. That housekeeping stores the alcotester serial number and the
 * version, deletes old dated log files, and deletes unidentified faces whose LifeEnd has passed.
 * Environment and configuration values set here are cleared afterwards, so later tests see the
 * defaults.
 */
using System.Net.Http.Json;
using System.Text.Json;
using local_api.Models.Database;
using local_api.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Standins;

namespace local_api.Tests;

/// <summary>
/// Network addresses and housekeeping (jobs J, K).
/// </summary>
[Collection("app")]
public class HousekeepingTests(AppFixture app)
{
    [Fact]
    public async Task NetworkAddressesComeFromTheRouterAndAreStored()
    {
        // The variable is read while the request is handled, so setting it here is enough. The
        // finally block clears it so the next test runs without a router.
        Environment.SetEnvironmentVariable("OPEN_NAT_GATEWAY_URL", $"http://127.0.0.1:{StandinHost.Router}{RouterStandin.ControlPath}");
        try
        {
            var ips = await AppFixture.NewClient().GetFromJsonAsync<JsonElement>("/api/network/ips");
            Assert.Equal(RouterStandin.ExternalIp, ips.GetProperty("externalIp").GetString());
            var localIp = ips.GetProperty("localIp").GetString();
            // The local address depends on the machine, so it is only checked to be a parseable IP
            // address.
            Assert.True(System.Net.IPAddress.TryParse(localIp, out _), localIp);

            await using var db = AppFixture.NewDbContext();
            var settings = await db.AppSettings.SingleAsync();
            // The endpoint also writes both addresses into the settings row.
            Assert.Equal(RouterStandin.ExternalIp, settings.RouterExternalIp);
            Assert.Equal(localIp, settings.ComputerLocalIp);
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPEN_NAT_GATEWAY_URL", null);
        }
    }

    [Fact]
    public async Task WithoutARouterTheExternalAddressIsAnError()
    {
        // With OPEN_NAT_GATEWAY_URL unset, the external address is reported as the text "Error".
        var ips = await AppFixture.NewClient().GetFromJsonAsync<JsonElement>("/api/network/ips");
        Assert.Equal("Error", ips.GetProperty("externalIp").GetString());
    }

    [Fact]
    public async Task PassRemovesOldFacesAndOldLogsAndStoresTheAlcotesterData()
    {
        var logs = Directory.CreateTempSubdirectory("logs").FullName;
        string[] oldLogs = ["app-20200101.log", "app-20200101_001.log"];
        // Today's logs stay, also one with a sequence number and one too short to hold a date.
        string[] keptLogs = [$"app-{DateTime.UtcNow:yyyyMMdd}.log", $"app-{DateTime.UtcNow:yyyyMMdd}_001.log", "app.log"];
        foreach (var name in oldLogs.Concat(keptLogs))
            await File.WriteAllTextAsync(Path.Combine(logs, name), "log");
        // A LifeEnd of yesterday makes this row expired; the second row lives until tomorrow.
        UnIdentifiedUser old = new() { UrlFoto = "OLD", DateTime = DateTime.UtcNow.AddDays(-2), LifeEnd = DateTime.UtcNow.AddDays(-1) };
        UnIdentifiedUser today = new() { UrlFoto = "TODAY", DateTime = DateTime.UtcNow, LifeEnd = DateTime.UtcNow.AddDays(1) };
        await using (var db = AppFixture.NewDbContext())
        {
            db.UnIdentifiedUser.AddRange(old, today);
            await db.SaveChangesAsync();
        }
        var configuration = app.Services.GetRequiredService<IConfiguration>();
        // The trailing slash is added here. The folder is reset to an empty string at the end of
        // the test.
        configuration["AppSettings:LogsFolder"] = logs + "/";
        // This is static and stays set, so later reads of AlcotesterStandin.SerialNumber see this
        // value.
        AlcotesterStandin.SerialNumber = "SN-0002";

        DbManagerService.Initialize(app.Services.GetRequiredService<ILogger<HousekeepingTests>>(), configuration);

        // Polls until the serial number is stored, then checks everything else.
        var settings = await AppFixture.WaitForAsync(async () =>
        {
            await using var db = AppFixture.NewDbContext();
            return await db.AppSettings.SingleAsync();
        }, s => s.AlcotesterNumber == "SN-0002");
        Assert.Equal("SN-0002", settings.AlcotesterNumber);
        // The file is read relative to the test's working directory.
        Assert.Equal(File.ReadAllText("Scripts/version.txt"), settings.Version);
        Assert.Equal(keptLogs.Order(), Directory.GetFiles(logs).Select(Path.GetFileName).Order());
        await using var check = AppFixture.NewDbContext();
        Assert.False(await check.UnIdentifiedUser.AnyAsync(u => u.Id == old.Id));
        Assert.True(await check.UnIdentifiedUser.AnyAsync(u => u.Id == today.Id));
        configuration["AppSettings:LogsFolder"] = "";
    }
}
