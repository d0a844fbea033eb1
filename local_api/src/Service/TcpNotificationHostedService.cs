namespace local_api.Service;

/// <summary>
/// Connects the TCP notification channel at start and reconnects it when the connection drops.
/// </summary>
public class TcpNotificationHostedService(TcpClientManager manager) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                await manager.EnsureConnectedAsync(stoppingToken);
                await Task.Delay(TimeSpan.FromSeconds(10), stoppingToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }
}
