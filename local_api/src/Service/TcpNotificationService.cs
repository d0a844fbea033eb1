/*
 * Hands pass events and history events to TcpClientManager.SendLineAsync unchanged, and writes a
 * file to a TcpClient the caller passes in, base64-encoded inside a FileDataMessage.
 */
using System.Net.Sockets;
using local_api.Models.Database;
using local_api.Models.Dto;
using local_api.Service.Abstract;

namespace local_api.Service;

/// <summary>
/// Sends notifications as JSON lines through TcpClientManager; a failed send is logged, never
/// thrown.
/// </summary>
public class TcpNotificationService(TcpClientManager manager) : ITcpNotificationService
{
    public Task SendNotification(AlcoEventDto eventDto) => manager.SendLineAsync(eventDto);

    public Task SendHistoryEventTcp(HistoryEventTcp historyEventTcp) => manager.SendLineAsync(historyEventTcp);

    public async Task SendFileBytesAsync(TcpClient client, string fileName, byte[] fileBytes)
    {
        try
        {
            // A client that is not connected is connected through the manager first, and a failure
            // in either the connect or the write ends in the catch below.
            if (!client.Connected)
                await manager.ConnectAsync(client);
            // Base64 makes the payload about a third larger: a 300-byte file goes out as 400
            // characters.
            await TcpClientManager.WriteLineAsync(client, new FileDataMessage { fileName = fileName, fileData = Convert.ToBase64String(fileBytes) });
        }
        catch (Exception ex)
        {
            Serilog.Log.Logger.Error("TcpNotificationService: file {FileName} not sent: {Message}", fileName, ex.Message);
        }
    }
}
