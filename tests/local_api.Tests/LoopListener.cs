using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace local_api.Tests;

/// <summary>
/// A screen connected to the hub /loopCycle, keeping the StartLoop and EndLoop messages it gets.
/// </summary>
public sealed class LoopListener : IAsyncDisposable
{
    public readonly HubConnection Connection = new HubConnectionBuilder().WithUrl(AppFixture.Url + "/loopCycle").Build();
    public readonly ConcurrentQueue<JsonElement> Starts = new();
    public readonly ConcurrentQueue<JsonElement> Ends = new();

    public static async Task<LoopListener> ConnectAsync()
    {
        var listener = new LoopListener();
        listener.Connection.On<JsonElement>("StartLoop", listener.Starts.Enqueue);
        listener.Connection.On<JsonElement>("EndLoop", listener.Ends.Enqueue);
        await listener.Connection.StartAsync();
        return listener;
    }

    /// <summary>
    /// The EndLoop messages that carry a result, not the alcotester's cleaning notices.
    /// </summary>
    public IEnumerable<JsonElement> Results => Ends.Where(e => e.GetProperty("success").ValueKind != JsonValueKind.Null);

    public ValueTask DisposeAsync() => Connection.DisposeAsync();
}
