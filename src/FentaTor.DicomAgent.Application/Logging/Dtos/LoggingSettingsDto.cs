/*
 * Holds a single log level value as an unvalidated string.
 */
using System.Diagnostics.CodeAnalysis;

namespace FentaTor.DicomAgent.Application.Logging.Dtos
{
  [ExcludeFromCodeCoverage]
  public class LoggingSettingsDto
  {
    public string LogLevel { get; set; }
  }
}
