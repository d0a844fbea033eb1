/*
 * Adds two TCP-specific sends to INotificationChannel: raw file bytes written to a caller-supplied
 * TcpClient, and HistoryEventTcp records.
 */
using System.Net.Sockets;
using System.Threading.Tasks;
using local_api.Models;

namespace local_api.Service.Abstract
{
    public interface ITcpNotificationService : INotificationChannel
    {
        Task SendFileBytesAsync(TcpClient client, string fileName, byte[] fileBytes);

        Task SendHistoryEventTcp(Models.Database.HistoryEventTcp historyEventTcp);
    }
}
