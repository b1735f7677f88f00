// Stand-in for Serilog.Sinks.EventLog: the one WriteTo.EventLog overload Program calls, writing the events to standard error.
using System;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
  public static class LoggerConfigurationEventLogExtensions
  {
    public static LoggerConfiguration EventLog(this LoggerSinkConfiguration loggerConfiguration, string source, string logName = null, bool manageEventSource = false, LogEventLevel restrictedToMinimumLevel = LogEventLevel.Verbose)
    {
      // logName and manageEventSource are ignored, and events go to standard error. The real sink
      // writes them to the Windows Event Log under the given source.
      return loggerConfiguration.Sink(new StandardErrorSink(source), restrictedToMinimumLevel);
    }

    private class StandardErrorSink : ILogEventSink
    {
      private readonly string _source;

      public StandardErrorSink(string source)
      {
        _source = source;
      }

      public void Emit(LogEvent logEvent)
      {
        Console.Error.WriteLine($"{_source} [{logEvent.Level}] {logEvent.RenderMessage()}");
        if (logEvent.Exception != null)
        {
          Console.Error.WriteLine(logEvent.Exception);
        }
      }
    }
  }
}
