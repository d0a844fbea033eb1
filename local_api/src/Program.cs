/*
 * Boots the web host. It picks PostgreSQL connection strings for two contexts, one behind Identity
 * and one for application data, and sends Serilog output to the console, daily files and a Loki
 * sink. It then registers options, notification, sync and recording services, Identity, sessions,
 * Swagger, SignalR and a CORS policy, and builds the middleware pipeline. Before serving, it seeds
 * users, brings the application database up to the latest migration and initializes the database
 * manager. Log.Logger is set before anything is registered that logs, and migrations run before
 * app.Run, which is what starts the hosted services.
 */
using local_api.Configuration;
using local_api.Data.Database;
using local_api.Models.Seeding;
using local_api.Service;
using local_api.Service.Abstract;
using client_api.Hubs;
using Serilog;

var builder = WebApplication.CreateBuilder(args);

var stringConnection1 = "";
var stringConnection = "";

// The container check only picks the default pair; connection strings named Users and AcloDB in
// configuration replace them whenever present.
if (DbWork.IsContainerRuntime())
{
    stringConnection1 = "Server=172.17.0.1;UserId=postgres;Password=<db-password>;Port=5432;Database=Users;";
    stringConnection = "Server=172.17.0.1;UserId=postgres;Password=<db-password>;Port=5432;Database=AcloDB;";
}
else
{
    stringConnection1 = "Server=localhost;UserId=postgres;Password=<db-password>;Port=5432;Database=Users;";
    stringConnection = "Server=localhost;UserId=postgres;Password=<db-password>;Port=5432;Database=AcloDB;";
}
stringConnection1 = builder.Configuration.GetConnectionString("Users") ?? stringConnection1;
stringConnection = builder.Configuration.GetConnectionString("AcloDB") ?? stringConnection;
builder.Services.AddDbContext<AuthDbContext>(options => options.UseNpgsql(stringConnection1));
builder.Services.AddDbContext<ApplicationDbContext>(options => options.UseNpgsql(stringConnection));

var loki = DbWork.ReadHostName(stringConnection);
// Makes Serilog write its own internal errors, such as a sink that fails, to standard error.
Serilog.Debugging.SelfLog.Enable(Console.Error);
// On Windows logs go to a fixed path, elsewhere to a logs folder in the user profile; with daily
// rolling the date is inserted between the name and the extension.
var fileLogPath = OperatingSystem.IsWindows()
    ? @"C:\logs\app-.log"
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "logs/app-.log");


// The file sink needs the folder to exist; CreateDirectory does nothing if it already does.
Directory.CreateDirectory(Path.GetDirectoryName(fileLogPath)!);

var lokiLogger = new LokiSinkSerilog.LokiLogger("app", loki, 100, 5000, builder.Configuration["Loki:Address"]);

// Information is the floor for the app and Warning for Microsoft and System namespaces. Each file
// is capped at 1073741824 bytes (1024³, 1 GiB); with rollOnFileSizeLimit false, writing to that
// day's file stops once it is full instead of moving on to a new file, and 31 files are kept.
Log.Logger = new LoggerConfiguration()
    .MinimumLevel.Information()
    .MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
    .MinimumLevel.Override("System", Serilog.Events.LogEventLevel.Warning)
    .WriteTo.Console(outputTemplate: "{Timestamp:dd-MM-yyyy HH:mm:ss} [{Level:u3}] [{ThreadId}] {Message}{NewLine}{Exception}")
    .WriteTo.File(
        fileLogPath,
        rollingInterval: RollingInterval.Day,
        fileSizeLimitBytes: 1073741824,
        retainedFileCountLimit: 31,
        rollOnFileSizeLimit: false,
        outputTemplate: "{Timestamp:dd-MM-yyyy HH:mm:ss} [{Level:u3}] [{ThreadId}] {Message}{NewLine}{Exception}"
    )
    .WriteTo.Sink(new LokiSinkSerilog.LokiSink(lokiLogger))
    .CreateLogger();

builder.Services.AddLogging(logging =>
{
    logging.ClearProviders();
    logging.AddSerilog();
});

builder.Services.AddControllers();
builder.Services.AddDistributedMemoryCache();
builder.Services.AddSession(options =>
{
    options.IdleTimeout = TimeSpan.FromMinutes(30); 
    options.Cookie.HttpOnly = true;
    options.Cookie.IsEssential = true;
});
builder.Services.Configure<TelegramNotificationApiOptions>(
    builder.Configuration.GetSection("TelegramNotificationApi"));
builder.Services.Configure<ConfirmationTimeoutOptions>(
    builder.Configuration.GetSection("ConfirmationTimeout"));
builder.Services.Configure<AppSettingsOptions>(
    builder.Configuration.GetSection("AppSettings"));
builder.Services.Configure<DevicesOptions>(
    builder.Configuration.GetSection("Devices"));

// One shared TcpClientManager feeds the TCP notification service, which is built by hand from it.
builder.Services.AddSingleton<TcpClientManager>();
builder.Services.AddSingleton<ITcpNotificationService, TcpNotificationService>(serviceProvider =>
    new TcpNotificationService(
        serviceProvider.GetRequiredService<TcpClientManager>()));

builder.Services.AddSingleton<ITelegramNotificationService, TelegramNotificationService>();

builder.Services.AddSingleton<IReportService, ReportService>();

// Consumers asking for all notification channels get a list holding only the TCP service; the
// Telegram service is registered but not part of it.
builder.Services.AddSingleton<IEnumerable<INotificationChannel>>(serviceProvider =>
    new List<INotificationChannel>
    {
        serviceProvider.GetRequiredService<ITcpNotificationService>()
    });

builder.Services.AddHostedService<TcpNotificationHostedService>();

builder.Services.AddIdentity<Microsoft.AspNetCore.Identity.IdentityUser, Microsoft.AspNetCore.Identity.IdentityRole>(options =>
{
    options.SignIn.RequireConfirmedAccount = false;
})
    .AddDefaultTokenProviders()
    .AddEntityFrameworkStores<AuthDbContext>();
builder.Services.AddAuthentication();
builder.Services.AddAuthorization();

builder.Services.AddHttpClient<HttpService>(client =>
{
    // Allows each request of the typed HttpService client up to five minutes.
    client.Timeout = TimeSpan.FromMinutes(5);
})
.ConfigurePrimaryHttpMessageHandler(() => new HttpClientHandler());

// The hosted service is the registered singleton, so the controllers reach the running sync.
builder.Services.AddSingleton<SyncServiceReborn>();

builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<SyncServiceReborn>());

builder.Services.AddSingleton<StreamTestRecordingService>();

builder.Services.AddSingleton<AutomaticShortRecordingService>();

// The automatic update service is registered, and run as a hosted service, only on Windows.
if (OperatingSystem.IsWindows())
{
    builder.Services.AddSingleton<UpdateAutomaticService>();
    builder.Services.AddHostedService(serviceProvider => serviceProvider.GetRequiredService<UpdateAutomaticService>());
}

// The Identity cookie expires after 30 idle minutes with sliding renewal, and unauthenticated
// requests are sent to the login path.
builder.Services.ConfigureApplicationCookie(config =>
{
    config.Cookie.Name = "Gradient";
    config.LoginPath = "/api/Auth/Login";
    config.Cookie.HttpOnly = true;
    config.SlidingExpiration = true;
    config.ExpireTimeSpan = TimeSpan.FromMinutes(30);
});

builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen(c =>
{
    c.SwaggerDoc("v1", new Microsoft.OpenApi.Models.OpenApiInfo { Title = "local_api", Version = "v1" });
    var xmlPath = Path.Combine(AppContext.BaseDirectory, "local_api.xml");
    c.IncludeXmlComments(xmlPath);
});

builder.Services.AddSignalR();

builder.Services.AddCors(options =>
{
    // Only these three origins may send credentialed requests; AllowCredentials cannot be combined
    // with any origin, so each origin is listed.
    options.AddPolicy("DevelopClientPermission", policy => 
    {
        policy.WithOrigins(
            "http://localhost:3000", 
            "http://192.168.7.100:3000", 
            "http://192.168.7.208:3000")
            .AllowAnyHeader()
            .AllowAnyMethod()
            .AllowCredentials();
    });
});

var app = builder.Build();

// CORS runs first, then static files and session, then routing, authentication and authorization,
// so endpoints see the signed-in user.
app.UseCors("DevelopClientPermission");

app.UseDefaultFiles();
app.UseStaticFiles();
app.UseSession();

if (app.Environment.IsDevelopment())
{
    app.UseSwagger();
    app.UseSwaggerUI();
}

app.UseRouting();
app.UseAuthentication();
app.UseAuthorization();

app.UseEndpoints(endpoints =>
{
    endpoints.MapControllers();
    endpoints.MapHub<SignalRHub>("/loopCycle");
});

app.MapControllers();

ServiceActivator.Configure(app.Services);

await SeedUser.Initialize(app.Logger);

// AddDbContext registers the context as scoped, so it is taken from its own scope and disposed
// with it.
using (var scope = app.Services.CreateScope())
{
    var db = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

    var res = await db.Database.GetAppliedMigrationsAsync();

    // A database with no applied migrations is deleted outright, so MigrateAsync then creates it
    // and applies every migration; one with any applied migration only receives the pending ones.
    if (!res.Any())
        await db.Database.EnsureDeletedAsync();

    await db.Database.MigrateAsync();
}

DbManagerService.Initialize(app.Logger, app.Configuration);

// Blocks until shutdown; the hosted services start here.
app.Run();
