// Stand-in for the Serilog.Sinks.EventLog package, which is not served here: only the one extension
// JalnoBexServer's Program.cs calls, handing each event on to System.Diagnostics.EventLog. Used only
// when the server runs as a Windows service.
using System.Diagnostics;
using System.Runtime.Versioning;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public static class LoggerConfigurationEventLogExtensions
{
    /// <summary>Writes events at or above <paramref name="restrictedToMinimumLevel"/> to the Application event log under <paramref name="source"/>.</summary>
    [SupportedOSPlatform("windows")]
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
        bool manageEventSource = false, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
    {
        // Creating a source needs administrator rights, so it is done only when asked for.
        if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
            System.Diagnostics.EventLog.CreateEventSource(source, "Application");
        return sinkConfiguration.Sink(new EventLogSink(source), restrictedToMinimumLevel);
    }
}

[SupportedOSPlatform("windows")]
internal sealed class EventLogSink(string source) : ILogEventSink
{
    public void Emit(LogEvent logEvent)
    {
        var text = logEvent.RenderMessage() + (logEvent.Exception is null ? "" : Environment.NewLine + logEvent.Exception);
        // The event log refuses entries over 31,839 characters.
        if (text.Length > 31839)
            text = text[..31839];
        var type = logEvent.Level switch
        {
            >= LogEventLevel.Error => EventLogEntryType.Error,
            LogEventLevel.Warning => EventLogEntryType.Warning,
            _ => EventLogEntryType.Information,
        };
        System.Diagnostics.EventLog.WriteEntry(source, text, type);
    }
}
