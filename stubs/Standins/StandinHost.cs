namespace Standins;

/// <summary>
/// One web host serving every HTTP stand-in, each on its own port of 127.0.0.1.
/// </summary>
public static class StandinHost
{
    public const int Loki = 3100, Alcotester = 5101, Terminal = 5102, SyncServer = 5103, Telegram = 5104, Router = 5105, Camera = 5106, Tcp = 5050, Smtp = 2525;

    public static WebApplication Create(params string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.UseUrls(new[] { Loki, Alcotester, Terminal, SyncServer, Telegram, Router, Camera }.Select(port => $"http://127.0.0.1:{port}").ToArray());
        builder.Services.AddHostedService(_ => new TcpReceiverStandin(Tcp));
        builder.Services.AddHostedService(_ => new SmtpStandin(Smtp,
            builder.Configuration["Smtp:Certificate"] ?? "/usr/local/share/ca-certificates/standin-smtp.crt",
            builder.Configuration["Smtp:Key"] ?? "/etc/ssl/private/standin-smtp.key"));
        var app = builder.Build();
        LokiStandin.Map(app.MapGroup("").RequireHost($"*:{Loki}"));
        AlcotesterStandin.Map(app.MapGroup("").RequireHost($"*:{Alcotester}"), app.Configuration);
        TerminalStandin.Map(app.MapGroup("").RequireHost($"*:{Terminal}"));
        SyncServerStandin.Map(app.MapGroup("").RequireHost($"*:{SyncServer}"));
        TelegramStandin.Map(app.MapGroup("").RequireHost($"*:{Telegram}"));
        RouterStandin.Map(app.MapGroup("").RequireHost($"*:{Router}"), app.Configuration);
        CameraStandin.Map(app.MapGroup("").RequireHost($"*:{Camera}"));
        return app;
    }

    /// <summary>
    /// Device answers keep the member names as written: their readers match them case-sensitively.
    /// </summary>
    public static readonly System.Text.Json.JsonSerializerOptions AsWritten = new();

    public static void Print(string standin, string text) => Console.WriteLine($"[{standin}] {text}");
}
