/*
 * Deserialization shape for one JSON log entry, where @t, @m and @x map to Timestamp, Message and
 * Exception. Log4NetLevel and SourceContext bind by their own names.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace FentaTor.DicomAgent.Application.Logging.Dtos
{
  [ExcludeFromCodeCoverage]
  public class LoggingContentDto
  {
    [JsonPropertyName("@t")]
    public string Timestamp { get; set; }

    [JsonPropertyName("@m")]
    public string Message { get; set; }

    public string Log4NetLevel { get; set; }

    public string SourceContext { get; set; }

    [JsonPropertyName("@x")]
    public string Exception { get; set; }
  }
}
