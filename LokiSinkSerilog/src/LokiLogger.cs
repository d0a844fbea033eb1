/*
 * Buffers log entries in a bounded queue and ships them to a Loki server. A background task wakes
 * every 60 seconds, checks the labels endpoint, and pushes at most one batch per tick. Log is the
 * single way in, used by the sink, by the nested logger that feeds back HTTP warnings, and by
 * internal error reports. Dispose stops the worker, then drains the rest in batches if the server
 * answers.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System.Collections.Concurrent;

namespace LokiSinkSerilog;

public class LokiLogger : IDisposable
{
    private readonly HttpService _httpService;
    private readonly HttpClient _httpClient;
    private readonly string _labelName;
    private readonly string _labelValue;
    private readonly BlockingCollection<LogItem> _queue;
    private readonly CancellationTokenSource _cts;
    private readonly Task _worker;
    private readonly int _batchSize;

    public LokiLogger(string label, string appName, int batchSize, int maxQueueSize = 5000, string? address = null)
    {
        _labelName = label;
        _labelValue = appName;
        _batchSize = batchSize;
        _queue = new BlockingCollection<LogItem>(maxQueueSize); 
        _cts = new CancellationTokenSource();
        
        _httpClient = new HttpClient { BaseAddress = new Uri(address ?? "https://loki-logger.logs.example") };
        _httpService = new(_httpClient, new SelfLogger(this));
        
        _worker = Task.Run(TrySendLogs);
    }
    /// <summary>
    /// With batchSize 100 and 250 entries queued, emptying the queue takes three ticks; while the
    /// server check fails, entries wait for a later tick.
    /// </summary>
    private async Task TrySendLogs()
    {
        using PeriodicTimer timer = new PeriodicTimer(TimeSpan.FromSeconds(60));

        // Once _cts is cancelled, WaitForNextTickAsync throws OperationCanceledException, which
        // Dispose's Wait surfaces as an AggregateException.
        while (await timer.WaitForNextTickAsync(_cts.Token))
        {
            if (_cts.IsCancellationRequested) return;

            bool isLokiAvailable = await IsServerAvailable("loki/api/v1/labels");

            if (isLokiAvailable && _queue.TryTake(out var firstItem))
            {
                // batchSize must be at least 1: a negative value throws here, and Chunk in Dispose
                // throws for zero.
                var currentBatch = new List<LogItem>(_batchSize) { firstItem };
                
                while (currentBatch.Count < _batchSize && _queue.TryTake(out var item))
                {
                    currentBatch.Add(item);
                }
                
                // Entries in a failed batch are not put back in the queue.
                await SendBatch(currentBatch, _cts.Token);
            }
        }
    }

    private async Task SendBatch(List<LogItem> batch, CancellationToken token)
    {
        try
        {
            // Builds one Loki stream per distinct level, labelled with the configured pair plus
            // level; milliseconds become the nanosecond strings Loki expects, so 1500 ms becomes
            // "1500000000".
            var payload = new
            {
                streams = batch
                    .GroupBy(x => x.Level)
                    .Select(g => new
                    {
                        stream = new Dictionary<string, string>
                        {
                            [_labelName] = _labelValue,
                            ["level"] = g.Key
                        },
                        values = g.Select(x => new[]
                        {
                            (x.Timestamp * 1_000_000).ToString(),
                            x.Message
                        }).ToArray()
                    }).ToArray()
            };

            // The leading slash resolves against the host root of BaseAddress, while the labels
            // path has none and resolves relative to the base path.
            using var result = await _httpService.PostAsync("/loki/api/v1/push", payload, token);
            
            if (result == null)
            {
                Log("Error", "LokiLogger failed to send batch (HttpService returned null)", true);
            }
        }
        catch (Exception ex)
        {
            Log("Error", $"LokiLogger internal error in SendBatch: {ex.Message}", true);
        }
    }


    public void Log(string level, string message, bool isInternal = false)
    {
        var item = new LogItem
        {
            Level = level,
            Message = message,
            Timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        };

        // While the queue is full, a caller entry evicts the oldest queued entry and retries, but
        // an internal entry is dropped, so failure reports never push out application logs; after
        // cancellation nothing is queued.
        while (!_cts.IsCancellationRequested)
        {
            if (_queue.TryAdd(item))
                break;
            
            if (isInternal)
                break;
                
            _queue.TryTake(out _);
        }
    }
    
    public async Task<bool> IsServerAvailable(string url)
    {
        try
        {
            using var response = await _httpService.GetAsync(url);
            // A null response counts as unavailable, as does any exception GetAsync lets through.
            return response?.IsSuccessStatusCode ?? false;
        }
        catch
        {
            return false;
        }
    }

    public void Dispose()
    {
        // Completing adding first lets GetConsumingEnumerable below end once the queue is empty
        // instead of blocking.
        _queue.CompleteAdding();
        _cts.Cancel();
        
        try
        {
            _worker.Wait();
        }
        catch (AggregateException ex)
        {
            foreach (var inner in ex.InnerExceptions)
            {
                Log("Error", $"LokiLogger worker error during Dispose: {inner.Message}", true);
            }
        }
        catch (Exception ex)
        {
            Log("Error", $"LokiLogger unexpected error during Dispose: {ex.Message}", true);
        }

        // Entries still queued are sent in batches while the server answers, as the worker does.
        if (IsServerAvailable("loki/api/v1/labels").Result)
        {
            foreach (var batch in _queue.GetConsumingEnumerable().Chunk(_batchSize))
            {
                SendBatch(batch.ToList(), CancellationToken.None).Wait();
            }
        }
        
        _cts.Dispose();
        _httpClient.Dispose();
    }

    /// <summary>
    /// Routes HTTP warnings and errors back into the same queue as internal entries; Warning and
    /// Error are ILogger's own, which render the message template through Write.
    /// </summary>
    private sealed class SelfLogger(LokiLogger parent) : ILogger
    {
        public void Write(LogEvent logEvent)
        {
            if (logEvent is null) return;
            
            string message = logEvent.RenderMessage();
            if (logEvent.Exception != null)
                message += "\n" + logEvent.Exception;

            parent.Log(logEvent.Level.ToString(), message, true);
        }
    }

    private sealed class LogItem
    {
        /// <summary>
        /// Unix milliseconds in UTC, taken when Log is called.
        /// </summary>
        public required long Timestamp;
        public required string Level;
        public required string Message;
    }
}
