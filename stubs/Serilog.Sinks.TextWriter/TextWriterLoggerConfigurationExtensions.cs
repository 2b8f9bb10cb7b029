// Stands in for Serilog.TextWriterLoggerConfigurationExtensions (Serilog.Sinks.TextWriter package): writes each event,
// rendered with the output template, to the given TextWriter.
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using Serilog.Formatting.Display;

namespace Serilog;

public static class TextWriterLoggerConfigurationExtensions
{
    /// <summary>
    /// Unlike Serilog's own overload, this one takes no LoggingLevelSwitch, so the minimum level is
    /// fixed when the logger is built.
    /// </summary>
    public static LoggerConfiguration TextWriter(this LoggerSinkConfiguration sinkConfiguration, TextWriter textWriter,
        LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum,
        string outputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
        IFormatProvider? formatProvider = null)
    {
        ArgumentNullException.ThrowIfNull(textWriter);
        return sinkConfiguration.Sink(new TextWriterSink(textWriter, new MessageTemplateTextFormatter(outputTemplate, formatProvider)), restrictedToMinimumLevel);
    }

    private sealed class TextWriterSink(TextWriter textWriter, ITextFormatter formatter) : ILogEventSink
    {
        private readonly object _sync = new();

        public void Emit(LogEvent logEvent)
        {
            lock (_sync)
            {
                formatter.Format(logEvent, textWriter);
                textWriter.Flush();
            }
        }
    }
}
