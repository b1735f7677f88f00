using Serilog.Core;
using Serilog.Events;

namespace FentaTor.DicomAgent.Web
{
  /// <summary>
  /// Adds the property Log4NetLevel, the log4net name of the event's level, which the log viewer
  /// shows (LoggingController).
  /// </summary>
  public class Log4NetLevelMapperEnricher : ILogEventEnricher
  {
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
      string level = logEvent.Level switch
      {
        LogEventLevel.Information => "INFO",
        LogEventLevel.Warning => "WARN",
        LogEventLevel.Error => "ERROR",
        LogEventLevel.Fatal => "FATAL",
        _ => "DEBUG"
      };
      logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("Log4NetLevel", level));
    }
  }
}
