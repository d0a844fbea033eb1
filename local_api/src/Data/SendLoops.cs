using client_api.Hubs;
using local_api.loopCycle;
using local_api.Models.Alcotester;
using local_api.Models.Database;
using local_api.Models.Tablet;
using Microsoft.AspNetCore.SignalR;

namespace local_api.Data;

/// <summary>
/// Pushes the start and end windows of a test cycle to every connected screen.
/// </summary>
public static class SendLoops
{
    public static async Task SendStartAsync(IHubContext<SignalRHub, ILoopCycle> signal, Settings settings, string image, string userId, string name, double temperature, bool anonymous)
    {
        await signal.Clients.All.StartLoop(new FaceModel
        {
            Recognized = !anonymous && !string.IsNullOrEmpty(userId),
            Name = name,
            Image = image,
            UserId = userId,
            Temperature = temperature
        });
    }

    /// <summary>
    /// The pass is allowed by the rule SaveHistoryEvent stores: alcohol check off, or the reading
    /// rounded to two places not above 0.
    /// </summary>
    public static async Task SendEndAsync(IHubContext<SignalRHub, ILoopCycle> signal, Settings settings, double? reading)
    {
        await signal.Clients.All.EndLoop(new AnalyzeResultModel
        {
            Success = reading.HasValue,
            AccessAllow = !settings.EnableAlcohol || (reading.HasValue && Math.Round(reading.Value, 2) <= 0),
            Value = reading
        });
    }
}
