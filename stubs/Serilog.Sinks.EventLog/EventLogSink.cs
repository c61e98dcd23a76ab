// Stand-in for the package Serilog.Sinks.EventLog (not served by the registry here): only the
// extension method the programs call. Each event is written through System.Diagnostics.EventLog.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class LoggerConfigurationEventLogExtensions
    {
        /// <summary>
        /// Unlike the package's method, this stub takes no machine name, output template, format
        /// provider or event id provider.
        /// </summary>
        public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source,
            string logName = "Application", bool manageEventSource = false,
            LogEventLevel restrictedToMinimumLevel = LevelAlias.Minimum)
        {
            if (manageEventSource && !System.Diagnostics.EventLog.SourceExists(source))
                System.Diagnostics.EventLog.CreateEventSource(source, logName);

            return loggerConfiguration.Sink(new EventLogSink(source, logName), restrictedToMinimumLevel);
        }
    }

    internal class EventLogSink(string source, string logName) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var type = logEvent.Level >= LogEventLevel.Error ? EventLogEntryType.Error
                : logEvent.Level == LogEventLevel.Warning ? EventLogEntryType.Warning
                : EventLogEntryType.Information;
            using var log = new System.Diagnostics.EventLog(logName) { Source = source };
            log.WriteEntry(logEvent.RenderMessage() + (logEvent.Exception is null ? "" : Environment.NewLine + logEvent.Exception), type);
        }
    }
}
