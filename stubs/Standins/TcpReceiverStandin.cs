using System.Collections.Concurrent;
using System.Net.Sockets;

namespace Standins;

/// <summary>
/// Stand-in for the TCP notification receiver: prints and keeps every line sent to it.
/// </summary>
public class TcpReceiverStandin(int port) : TcpStandin(port)
{
    public static readonly ConcurrentQueue<string> Lines = new();

    protected override async Task ServeAsync(TcpClient client, CancellationToken token)
    {
        using var _ = client;
        using var reader = new StreamReader(client.GetStream());
        while (await reader.ReadLineAsync(token) is { } line)
        {
            Lines.Enqueue(line);
            StandinHost.Print("tcp", line.Length > 300 ? line[..300] + "…" : line);
        }
    }
}
