// Stand-ins for the hosts the back end talks to and that cannot be had here (devices, Loki, the
// Telegram notification API, the central sync server, the router, SMTP, a TCP receiver), each on
// its own port of this machine. Each keeps and prints what it is sent.
namespace Standins;

internal static class Program
{
    private static Task Main(string[] args) => StandinHost.Create(args).RunAsync();
}
