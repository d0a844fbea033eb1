using System.Net;
using System.Net.Http.Json;
using local_api.Data.Database;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Standins;

namespace local_api.Tests;

/// <summary>
/// The program as Program joins it, on the port EmulationService posts to, over fresh test
/// databases whose settings row points the devices at the stand-ins on this machine.
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Program>, IAsyncLifetime
{
    public const string Url = "http://localhost:8080";
    public readonly WebApplication Standins = StandinHost.Create();
    public static string AcloDb => Environment.GetEnvironmentVariable("ConnectionStrings__AcloDB")
        ?? throw new InvalidOperationException("ConnectionStrings__AcloDB is not set: run the README's test command");

    public async Task InitializeAsync()
    {
        await Standins.StartAsync();
        await using (var auth = new AuthDbContext(new DbContextOptionsBuilder<AuthDbContext>()
                         .UseNpgsql(Environment.GetEnvironmentVariable("ConnectionStrings__Users")).Options))
            await auth.Database.EnsureDeletedAsync();
        await using (var db = NewDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            await db.Database.MigrateAsync();
            var settings = await db.AppSettings.SingleAsync();
            settings.AlcotesterAddress = $"http://127.0.0.1:{StandinHost.Alcotester}/cmd";
            settings.TabletAddress = $"http://127.0.0.1:{StandinHost.Terminal}";
            settings.SyncServerAddress = $"http://127.0.0.1:{StandinHost.SyncServer}";
            await db.SaveChangesAsync();
        }
        UseKestrel(8080);
        StartServer();
    }

    /// <summary>
    /// TCP notifications go to a port where nothing listens unless a test listens there.
    /// </summary>
    public const int TcpPort = 5059;

    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.UseSetting("TcpNotification:Port", TcpPort.ToString());

    public static ApplicationDbContext NewDbContext() =>
        new(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(AcloDb).Options);

    public static HttpClient NewClient() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

    public static async Task<HttpClient> LoginAsync(string userName = "admin", string password = "Admin123!")
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = userName, Password = password });
        response.EnsureSuccessStatusCode();
        return client;
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        await base.DisposeAsync();
        await Standins.StopAsync();
        await Standins.DisposeAsync();
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;
