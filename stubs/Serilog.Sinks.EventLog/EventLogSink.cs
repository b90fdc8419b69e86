// Stand-in for Serilog.Sinks.EventLog (Windows only, not usable here): the WriteTo.EventLog call
// AppConfig makes when it runs as a Windows service. There is no Windows event log on this platform,
// so the configuration is returned unchanged.
using Serilog.Configuration;
using Serilog.Events;

namespace Serilog.Sinks.EventLog;

public static class EventLogLoggerConfigurationExtensions
{
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration sinkConfiguration, string source,
        string? logName = null, bool manageEventSource = false, string outputTemplate = "",
        LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
        => sinkConfiguration.Sink(new NullSink(), restrictedToMinimumLevel);

    sealed class NullSink : Core.ILogEventSink
    {
        public void Emit(LogEvent logEvent) { }
    }
}
