/*
 * Queue of ExportRequest items: producers enqueue them, and a consumer reads them as an async
 * stream that requires a cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace local_api.Service
{
    public interface IClipExportQueue
    {
        ValueTask EnqueueAsync(ExportRequest request, CancellationToken ct = default);

        IAsyncEnumerable<ExportRequest> DequeueAllAsync(CancellationToken ct);
    }
}
