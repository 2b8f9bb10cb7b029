/*
 * Buffers formatted Serilog events in memory so they can be read back or watched live. Emit does
 * nothing until IsActive is set to true, which starts out false.
 */
using System.Collections.Concurrent;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;

namespace EldeTia.Common.Logging;

public class InMemoryLogSink : ILogEventSink
{
    private readonly ConcurrentQueue<string> _logQueue;

    private readonly ITextFormatter _formatter;

    private readonly int _maxQueueSize;
    
    private volatile bool _isActive;


    public event EventHandler<string>? LogEntryAdded;

    /// <summary>
    /// With no template given, each entry shows a millisecond timestamp with offset, a three-letter
    /// level, the message, a newline and any exception.
    /// </summary>
    public InMemoryLogSink(int maxQueueSize = 10000, string? outputTemplate = null)
    {
        _maxQueueSize = maxQueueSize;
        _logQueue = new ConcurrentQueue<string>();

        string template = outputTemplate ?? "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}";
        _formatter = new Serilog.Formatting.Display.MessageTemplateTextFormatter(template);
        
        _isActive = false;
    }

    public bool IsActive
    {
        get => _isActive;
        set => _isActive = value;
    }

    public void Emit(LogEvent logEvent)
    {
        if (!_isActive)
        {
            return;
        }

        using var renderSpace = new StringWriter();
        _formatter.Format(logEvent, renderSpace);
        string message = renderSpace.ToString();
            
        _logQueue.Enqueue(message);
        // Oldest entries are dropped until the count is back within the limit. With a limit of 3,
        // the fourth entry evicts the first. With a limit of 0, each entry is removed at once, but
        // the event below still fires.
        while (_logQueue.Count > _maxQueueSize)
        {
            _logQueue.TryDequeue(out _);
        }
            
        // Raised on the emitting thread, after trimming, with the same formatted text.
        LogEntryAdded?.Invoke(this, message);
    }

    public void Clear()
    {
        while (_logQueue.TryDequeue(out _)) { }
    }
        
    public string[] GetAllEntries()
    {
        return _logQueue.ToArray();
    }
}
