/*
 * Forwards each Serilog event to LokiLogger as a caller entry, appending the exception text to the
 * rendered message.
 */
using Serilog.Core;
using Serilog.Events;

namespace LokiSinkSerilog;

public sealed class LokiSink(LokiLogger loki) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        string message = logEvent.RenderMessage();

        if (logEvent.Exception != null)
            message += "\n" + logEvent.Exception;
        
        loki.Log(logEvent.Level.ToString(), message);
    }
}
