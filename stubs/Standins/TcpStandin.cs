using System.Net;
using System.Net.Sockets;

namespace Standins;

/// <summary>
/// A stand-in that serves each TCP connection to its port of 127.0.0.1.
/// </summary>
public abstract class TcpStandin(int port) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        try
        {
            while (!stoppingToken.IsCancellationRequested)
                _ = ServeAsync(await listener.AcceptTcpClientAsync(stoppingToken), stoppingToken);
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            listener.Stop();
        }
    }

    protected abstract Task ServeAsync(TcpClient client, CancellationToken token);
}
