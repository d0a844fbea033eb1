/*
 * Runs the whole program on a real Kestrel port for every test class in the "app" collection, next
 * to the StandinHost web application that answers for the devices. InitializeAsync starts
 * StandinHost first, then drops the auth database, drops and migrates the main database, and
 * writes the StandinHost ports into its single settings row before the server starts. The static
 * helpers open their own client or context on each call. They insert users and events, post
 * cycles, change settings through the API, and poll for results with WaitForAsync. Tests therefore
 * share state only through the database, the running app and the static members of the Standins
 * classes.
 */
using System.Net;
using System.Net.Http.Json;
using local_api.Data.Database;
using local_api.Models.Database;
using local_api.Models.Tablet;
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
    /// <summary>
    /// Must match the port given to UseKestrel below. LoopListener and every client built here
    /// connect to it.
    /// </summary>
    public const string Url = "http://localhost:8080";
    public readonly WebApplication Standins = StandinHost.Create();
    /// <summary>
    /// Read from the environment on each access; throws when unset rather than connecting without a
    /// connection string.
    /// </summary>
    public static string AcloDb => Environment.GetEnvironmentVariable("ConnectionStrings__AcloDB")
        ?? throw new InvalidOperationException("ConnectionStrings__AcloDB is not set: run the README's test command");

    public async Task InitializeAsync()
    {
        // Started first so the ports written into the settings row already answer when the program
        // starts.
        await Standins.StartAsync();
        // The auth database is only dropped here, not recreated.
        await using (var auth = new AuthDbContext(new DbContextOptionsBuilder<AuthDbContext>()
                         .UseNpgsql(Environment.GetEnvironmentVariable("ConnectionStrings__Users")).Options))
            await auth.Database.EnsureDeletedAsync();
        await using (var db = NewDbContext())
        {
            await db.Database.EnsureDeletedAsync();
            // Migration must seed exactly one AppSettings row, since SingleAsync below throws on
            // none or several.
            await db.Database.MigrateAsync();
            var settings = await db.AppSettings.SingleAsync();
            settings.AlcotesterAddress = $"http://127.0.0.1:{StandinHost.Alcotester}/cmd";
            settings.TabletAddress = $"http://127.0.0.1:{StandinHost.Terminal}";
            settings.SyncServerAddress = $"http://127.0.0.1:{StandinHost.SyncServer}";
            await db.SaveChangesAsync();
        }
        // A real socket listener is used instead of the in-memory test server, so HttpClient
        // instances with their own handlers and SignalR connections can reach the app at Url. It
        // must be set before StartServer.
        UseKestrel(8080);
        StartServer();
    }

    /// <summary>
    /// TCP notifications go to a port where nothing listens unless a test listens there.
    /// </summary>
    public const int TcpPort = 5059;

    /// <summary>
    /// Moves TCP notifications to TcpPort, where tests open a TcpListener only when they expect a
    /// message.
    /// </summary>
    protected override void ConfigureWebHost(Microsoft.AspNetCore.Hosting.IWebHostBuilder builder) =>
        builder.UseSetting("TcpNotification:Port", TcpPort.ToString());

    public static ApplicationDbContext NewDbContext() =>
        new(new DbContextOptionsBuilder<ApplicationDbContext>().UseNpgsql(AcloDb).Options);

    /// <summary>
    /// Each client keeps its own cookies, so the login cookie set by LoginAsync stays with that
    /// client only.
    /// </summary>
    public static HttpClient NewClient() =>
        new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(Url) };

    public static async Task<HttpClient> LoginAsync(string userName = "admin", string password = "Admin123!")
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/Auth/Login", new { UserName = userName, Password = password });
        // A failed login throws HttpRequestException instead of returning a client that is not
        // logged in.
        response.EnsureSuccessStatusCode();
        return client;
    }

    public const string Image = "data:image/jpeg;base64,/9j/4AAQSkZJRg==";

    /// <summary>
    /// The database outlives each test, so each caller passes an id not used elsewhere. The Name
    /// becomes "Тестов {id} Тестович".
    /// </summary>
    public static async Task<User> AddUserAsync(string id, string role = "Матрос", string extraProperty1 = "")
    {
        var user = new User
        {
            Id = id, Name = $"Тестов {id} Тестович", Sex = "male", IdTerminal = "", Role = role,
            ExtraProperty1 = extraProperty1, ChangeTime = DateTime.UtcNow
        };
        await using var db = AppFixture.NewDbContext();
        db.Users.Add(user);
        await db.SaveChangesAsync();
        return user;
    }

    public static async Task<HistoryEvent> AddEventAsync(string userId, DateTime? time = null, double alcohol = 0, EventStatus status = EventStatus.accepted)
    {
        await using var db = AppFixture.NewDbContext();
        var passEvent = new HistoryEvent { UserId = userId, Temperature = "36.6", Alcohol = alcohol, Status = status, DateTime = time ?? DateTime.UtcNow };
        db.HistoryEvents.Add(passEvent);
        await db.SaveChangesAsync();
        return passEvent;
    }

    /// <summary>
    /// The reading is formatted with the invariant culture, so 0.05 goes into the query as "0.05"
    /// under any current culture.
    /// </summary>
    public static Task<HttpResponseMessage> PostCycleAsync(bool isTest, double alcohol, params FaceModel[] faces) =>
        AppFixture.NewClient().PostAsJsonAsync($"/api/Home/CycleStart?alcohol={alcohol.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
            new TabletEventModel { faces = faces, isTest = isTest });

    public static FaceModel Face(User user) =>
        new() { Recognized = true, Name = user.Name, UserId = user.Id, Image = Image, Temperature = 36.6, PersonId = "" };

    /// <summary>
    /// Returns whatever it read when the timeout passes, so a missing event shows up as a failed
    /// assertion in the caller.
    /// </summary>
    public static async Task<List<HistoryEvent>> EventsOfAsync(string userId, int atLeast = 1) =>
        await AppFixture.WaitForAsync(async () =>
        {
            await using var db = AppFixture.NewDbContext();
            return await db.HistoryEvents.Where(e => e.UserId == userId).ToListAsync();
        }, events => events.Count >= atLeast);

    /// <summary>
    /// Saves the settings through the API as an Admin does, so CycleStart works with them.
    /// </summary>
    public static async Task SaveSettingsAsync(Action<Settings> change)
    {
        // Reads the current settings and posts them back whole, so fields the change leaves alone
        // keep their present values.
        using var admin = await AppFixture.LoginAsync();
        var settings = (await admin.GetFromJsonAsync<Settings>("/api/Home/GetSettings"))!;
        change(settings);
        (await admin.PostAsJsonAsync("/api/Home/SaveSettings", settings)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Reads at least once, then every 200 ms until done holds or the timeout (10 seconds by
    /// default) has passed. It returns the last value either way. With the default limit that is
    /// about 50 reads.
    /// </summary>
    public static async Task<T> WaitForAsync<T>(Func<Task<T>> read, Func<T, bool> done, TimeSpan? timeout = null)
    {
        var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(10));
        while (true)
        {
            var value = await read();
            if (done(value) || DateTime.UtcNow > until)
                return value;
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Program's own app.Run stops and disposes the host once this factory stops it; when it gets
    /// there first, the factory's stop finds SyncServiceReborn already disposed.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        // Only the ObjectDisposedException described above is swallowed; any other exception still
        // propagates.
        try
        {
            await base.DisposeAsync();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    async Task IAsyncLifetime.DisposeAsync()
    {
        // The app is stopped before StandinHost, and StandinHost is disposed last.
        await DisposeAsync();
        await Standins.StopAsync();
        await Standins.DisposeAsync();
    }
}

/// <summary>
/// Every class marked [Collection("app")] shares this one fixture, and xUnit runs the tests of one
/// collection one after another, not in parallel.
/// </summary>
[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture>;
