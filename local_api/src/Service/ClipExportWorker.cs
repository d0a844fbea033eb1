/*
 * Runs as a hosted background loop that takes export requests from the queue one at a time and
 * hands each to the recorder. It reports each outcome through the request's TaskCompletionSource.
 * Because exports run one after another, a slow export delays every request behind it.
 */
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace local_api.Service
{
    public sealed class ClipExportWorker : BackgroundService
    {
        private readonly ILogger<ClipExportWorker> _logger;
        private readonly IClipExportQueue _queue;
        private readonly StreamTestRecordingService _recorder;

        public ClipExportWorker(
            ILogger<ClipExportWorker> logger,
            IClipExportQueue queue,
            StreamTestRecordingService recorder
        )
        {
            _logger = logger;
            _queue = queue;
            _recorder = recorder;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            await foreach (var req in _queue.DequeueAllAsync(stoppingToken))
            {
                try
                {
                    // Every request gets the same fixed window, preMin 10 and postMin 5, around
                    // its event time.
                    var path = await _recorder.ExportClipAsync(
                        req.EventUtc,
                        req.ClipName,
                        preMin: 10,
                        postMin: 5
                    );
                    // TrySet* calls do not throw if the completion was already set by its owner.
                    req.Completion.TrySetResult(path);
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only the host's stop ends the worker; requests still queued then are never
                    // completed, so their awaiters keep waiting.
                    req.Completion.TrySetCanceled();
                    break;
                }
                catch (Exception ex)
                {
                    // Any other exception, including a cancellation not caused by host shutdown,
                    // is logged and passed to the awaiting caller, and the loop moves on to the
                    // next request.
                    _logger.LogError(ex, "Export failed");
                    req.Completion.TrySetException(ex);
                }
            }
        }
    }
}
