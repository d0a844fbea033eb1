/*
 * Relays loop events: whatever a client sends to StartLoop or EndLoop is broadcast unchanged to
 * every connected client, the sender included.
 */
using Microsoft.AspNetCore.SignalR;
using local_api.loopCycle;
using local_api.Models.Tablet;
using local_api.Models.Alcotester;

namespace client_api.Hubs;

public class SignalRHub : Hub<ILoopCycle>
{
    public async Task StartLoop(FaceModel info)
    {
        await Clients.All.StartLoop(info);
    }

    public async Task EndLoop(AnalyzeResultModel info)
    {
        await Clients.All.EndLoop(info);
    }
}
