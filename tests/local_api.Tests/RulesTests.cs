/*
 * Checks service rules that need no database: how AlcoInteraction.AnalyzeResult picks a reading
 * out of the alcotester's JSON answer, and how TcpNotificationService sends events over TCP. The
 * TCP tests open a loopback listener on port 0 so the system picks a free port. NewTcpService then
 * points the service at that port through in-memory configuration.
 */
using System.Net;
using System.Net.Sockets;
using local_api.Data.Alcotester;
using local_api.Models.Database;
using local_api.Service;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

namespace local_api.Tests;

/// <summary>
/// Rules that run without the database.
/// </summary>
public class RulesTests
{
    /// <summary>
    /// The first entry with Code 6 or 7 wins even when a Code 3 entry comes before it, so the
    /// result is 0.12, not 0.5. A 0.0 reading stays 0.0 rather than null. Only other codes, or no
    /// Result array at all, give null.
    /// </summary>
    [Theory]
    [InlineData("""{"Result":[{"Code":3,"Result":0.5},{"Code":7,"Result":0.12},{"Code":6,"Result":0.3}]}""", 0.12)]
    [InlineData("""{"Result":[{"Code":6,"Result":0.0}]}""", 0.0)]
    [InlineData("""{"Result":[{"Code":4,"Result":0.2}]}""", null)]
    [InlineData("""{"startTest":"On"}""", null)]
    public void AnalyzeResultTakesTheFirstCode6Or7Reading(string response, double? expected) =>
        Assert.Equal(expected, AlcoInteraction.AnalyzeResult(response));

    /// <summary>
    /// The TcpClientManager is configured only by the TcpNotification:Host and TcpNotification:Port
    /// keys, so each test can aim the service at its own port.
    /// </summary>
    private static TcpNotificationService NewTcpService(int port) =>
        new(new TcpClientManager(
            new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["TcpNotification:Host"] = "127.0.0.1",
                ["TcpNotification:Port"] = port.ToString()
            }).Build(),
            NullLogger<TcpClientManager>.Instance));

    [Fact]
    public async Task TcpNotificationArrivesAsOneJsonLine()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener is started before the send, so the service's connect can succeed even
        // though AcceptTcpClientAsync is only called afterwards.
        var service = NewTcpService(((IPEndPoint)listener.LocalEndpoint).Port);

        await service.SendHistoryEventTcp(new HistoryEventTcp { Name = "Иванов Иван Иванович", UserId = "u1", Alcohol = 0.1 });
        using var peer = await listener.AcceptTcpClientAsync();
        // Reads up to the first line break, so both asserts below run against that single line.
        var line = await new StreamReader(peer.GetStream()).ReadLineAsync();

        Assert.Contains("\"UserId\":\"u1\"", line);
        Assert.Contains("\"Alcohol\":0.1", line);
        listener.Stop();
    }

    [Fact]
    public async Task TcpNotificationWithNobodyListeningDoesNotThrow()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping the listener leaves a known port on which nothing listens, so the service's
        // connect attempt fails.
        listener.Stop();
        var service = NewTcpService(port);

        await service.SendHistoryEventTcp(new HistoryEventTcp { UserId = "u1" });
        // A fresh, unconnected TcpClient makes the file send fail too, and the test expects that
        // failure not to escape.
        await service.SendFileBytesAsync(new TcpClient(), "Report.xlsx", [1, 2, 3]);
    }
}
