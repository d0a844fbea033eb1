/*
 * Keeps one TCP connection to a notification endpoint and writes newline-terminated JSON messages
 * to it. A single semaphore serializes connecting and sending, so two callers never write
 * interleaved bytes or replace the connection while the other is using it. A failed send discards
 * the connection, and the next call reconnects. The caller never sees a send error; it is only
 * logged.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace local_api.Service;

/// <summary>
/// Holds the endpoint of configuration section "TcpNotification" (Host, Port) and one kept
/// connection to it; each message goes out as one JSON line.
/// </summary>
public class TcpClientManager(IConfiguration configuration, ILogger<TcpClientManager> logger) : IDisposable
{
    private readonly string _host = configuration["TcpNotification:Host"] ?? "127.0.0.1";
    private readonly int _port = configuration.GetValue("TcpNotification:Port", 5050);
    /// <summary>
    /// Has one slot and is not re-entrant, so code that already holds it must call
    /// EnsureConnectedLockedAsync and never EnsureConnectedAsync.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Null until the first connect and again after any failure; it is replaced only while the lock
    /// is held.
    /// </summary>
    private TcpClient? _client;

    /// <summary>
    /// Connects any given client to the configured endpoint; it does not touch the kept connection.
    /// </summary>
    public Task ConnectAsync(TcpClient client, CancellationToken token = default) =>
        client.ConnectAsync(_host, _port, token).AsTask();

    /// <summary>
    /// Connects the kept connection when it is missing or the peer has closed it.
    /// </summary>
    public async Task<bool> EnsureConnectedAsync(CancellationToken token = default)
    {
        await _lock.WaitAsync(token);
        try
        {
            return await EnsureConnectedLockedAsync(token);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task SendLineAsync(object message)
    {
        await _lock.WaitAsync();
        try
        {
            // Uses the locked variant because this method already holds the semaphore; calling
            // EnsureConnectedAsync here would wait on itself forever. When no connection can be
            // made, the message is dropped without an error.
            if (await EnsureConnectedLockedAsync(CancellationToken.None))
                await WriteLineAsync(_client!, message);
        }
        catch (Exception ex)
        {
            // Any write failure discards the connection, so the next send starts with a fresh
            // connect instead of reusing a broken stream.
            logger.LogError("TcpClientManager: send to {Host}:{Port} failed: {Message}", _host, _port, ex.Message);
            _client?.Dispose();
            _client = null;
        }
        finally
        {
            _lock.Release();
        }
    }

    public static async Task WriteLineAsync(TcpClient client, object message)
    {
        // Each message becomes one line; for example, new { a = 1 } is sent as {"a":1} followed by
        // \n, so the reader can split messages at newlines.
        var bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message) + "\n");
        await client.GetStream().WriteAsync(bytes);
    }

    /// <summary>
    /// Must be called with _lock held. It returns true when the kept connection is usable or a new
    /// one was made.
    /// </summary>
    private async Task<bool> EnsureConnectedLockedAsync(CancellationToken token)
    {
        // A socket the peer has closed reads as readable with nothing available.
        if (_client is { Connected: true } && !(_client.Client.Poll(0, SelectMode.SelectRead) && _client.Available == 0))
            return true;

        // A connection the peer has closed is disposed and replaced, not reused.
        _client?.Dispose();
        _client = new TcpClient();
        try
        {
            await ConnectAsync(_client, token);
            logger.LogInformation("TcpClientManager: connected to {Host}:{Port}", _host, _port);
            return true;
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            logger.LogWarning("TcpClientManager: no connection to {Host}:{Port}: {Message}", _host, _port, ex.Message);
            // Only socket errors and cancellation are turned into false; any other exception
            // propagates to the caller.
            _client.Dispose();
            _client = null;
            return false;
        }
    }

    public void Dispose() => _client?.Dispose();
}
