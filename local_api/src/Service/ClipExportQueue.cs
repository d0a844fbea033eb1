/*
 * Holds export requests in an unbounded in-memory channel. Producers enqueue a request carrying
 * their own TaskCompletionSource, and a single consumer drains the channel in order and completes
 * each request with its result.
 */
using System.Threading.Channels;

namespace local_api.Service
{
    public record ExportRequest(
        DateTimeOffset EventUtc,
        string ClipName,
        TaskCompletionSource<string> Completion
    );

    public sealed class ClipExportQueue : IClipExportQueue
    {
        private readonly Channel<ExportRequest> _channel =
            Channel.CreateUnbounded<ExportRequest>();

        public ValueTask EnqueueAsync(ExportRequest request, CancellationToken ct = default) =>
            _channel.Writer.WriteAsync(request, ct);

        public IAsyncEnumerable<ExportRequest> DequeueAllAsync(CancellationToken ct) =>
            _channel.Reader.ReadAllAsync(ct);
    }
}
