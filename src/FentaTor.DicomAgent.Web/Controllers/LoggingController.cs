/*
 * Serves the application's log files over HTTP. It reads and rewrites the Serilog minimum level
 * directly in appsettings.json, lists the rolling app log files newest first, pages through a
 * file's JSON lines, and reports the line range of its last page. The log directory is fixed once
 * in the constructor from the configured file path, and each file request passes through
 * ResolveLogFilePath before any read. Reads open files with FileShare.ReadWrite so they still work
 * while the logger has them open. Every action except GetRefreshInterval turns any exception into
 * 400 with the message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using FentaTor.DicomAgent.Application.Logging.Dtos;
using Serilog.Events;

namespace FentaTor.DicomAgent.Web.Controllers
{
  [Route("api/logging")]
  public class LoggingController : Controller
  {
    /// <summary>
    /// Used when RefreshInterval:Logs is absent from configuration.
    /// </summary>
    private const int DEFAULT_REFRESH_INTERVAL = 10_000;
    /// <summary>
    /// Points to the file path of the first sink inside a nested Serilog sub-logger; its parent
    /// folder becomes the log directory.
    /// </summary>
    private const string _configurationAppLogFileKey = "Serilog:WriteTo:0:Args:configureLogger:WriteTo:0:Args:path";
    private const string _configurationRefreshIntervalLogsKey = "RefreshInterval:Logs";
    private const int defaultLineIndex = 0;

    private readonly int _refreshInterval;
    private readonly DirectoryInfo _logDirectory;
    private readonly ILogger<LoggingController> _logger;

    public LoggingController(IConfiguration configuration, ILogger<LoggingController> logger)
    {
      if (configuration == null)
      {
        throw new ArgumentNullException(nameof(configuration));
      }

      _logger = logger ?? throw new ArgumentNullException(nameof(logger));
      _refreshInterval = configuration.GetValue<int>(_configurationRefreshIntervalLogsKey, DEFAULT_REFRESH_INTERVAL);

      // Environment variables in the configured path are expanded first, and the directory is that
      // path's parent, so a path like <dir>\app-.log yields <dir>.
      _logDirectory = Directory.GetParent(Environment.ExpandEnvironmentVariables(configuration.GetValue<string>(_configurationAppLogFileKey)));
    }

    [HttpGet("settings")]
    public ActionResult Get()
    {
      try
      {
        LoggingSettingsDto response = new LoggingSettingsDto();
        // get logger configuration from file
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        // The file is parsed on each call instead of read through IConfiguration, so the answer
        // reflects what Update last wrote. A missing Serilog or MinimumLevel section makes the
        // indexer chain throw, which ends in the 400 branch.
        var options = JObject.Parse(System.IO.File.ReadAllText(path));
        var logLevelStr = options["Serilog"]["MinimumLevel"]["Default"].Value<string>();
        // Enum.TryParse here is case-sensitive and also accepts numeric strings. An unparsable
        // value is reported as Information without changing the file.
        if (Enum.TryParse<LogEventLevel>(logLevelStr, out var logLevel))
        {
          response.LogLevel = logLevel.ToString();
        }
        else
        {
          response.LogLevel = LogEventLevel.Information.ToString();
          _logger.LogWarning(logLevelStr + " is not a valid log level. Using 'Information' instead.");
        }

        return Ok(response);
      }
      catch (Exception e)
      {
        return BadRequest(new { e.Message });
      }
    }

    [HttpPut("settings")]
    public ActionResult Update([FromBody] LoggingSettingsDto loggingSettingsDto)
    {
      try
      {
        if (loggingSettingsDto != null)
        {
          string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
          var options = JObject.Parse(System.IO.File.ReadAllText(path));
          // An invalid level leaves the JSON content unchanged, but the file is still rewritten
          // below and the request still returns 200.
          if (Enum.TryParse<LogEventLevel>(loggingSettingsDto.LogLevel, out var logLevel))
          {
            options["Serilog"]["MinimumLevel"]["Default"] = JToken.FromObject(logLevel.ToString());
            _logger.LogInformation("Log level changed to " + loggingSettingsDto.LogLevel);
          }
          else
          {
            _logger.LogWarning(loggingSettingsDto.LogLevel + " is not a valid log level. keep original value.");
          }

          string newJson = options.ToString(Newtonsoft.Json.Formatting.Indented);
          // The host loads this same file with reloadOnChange enabled, so writing it triggers a
          // configuration reload.
          System.IO.File.WriteAllText(path, newJson);

          return Ok();
        }

        return BadRequest(new { Message = "Input parameters are not valid!" });
      }
      catch (Exception e)
      {
        return BadRequest(new { e.Message });
      }
    }

    [HttpGet("files")]
    public ActionResult GetAllLogFiles()
    {
      try
      {
        // Only names of the form app-<8 digits>.log or app-<8 digits>_<n>.log are listed; any
        // other file in the directory is ignored.
        IEnumerable<string> files = _logDirectory.GetFiles()
          .Where(f => Regex.IsMatch(f.Name, @"^app-\d{8}(?:_(\d+))?\.log$"))
          .Select(f =>
          {
            var parts = Path.GetFileNameWithoutExtension(f.Name).Split('_');
            // Extract prefix and number
            string prefix = parts[0];
            int number = 0;
            if (parts.Length > 1 && int.TryParse(parts[1], out var parsedInt))
            {
              // If there is an underscore, try to parse it as an integer
              number = parsedInt;
            }
            // For app-NNNNNNNN_3.log the prefix is app-NNNNNNNN and the number is 3; without a
            // suffix the number is 0.
            return (f.Name, Prefix: prefix, Number: number);
          })
          .OrderByDescending(e => e.Prefix)
          .ThenByDescending(e => e.Number)
          .Select(e => e.Name);

        return Ok(files);
      }
      catch (Exception e)
      {
        return BadRequest(new { e.Message });
      }
    }

    [HttpGet("files/{logFileName}")]
    public ActionResult GetLogContent(string logFileName, [FromQuery] int index, [FromQuery] int count)
    {
      try
      {
        // Index and count both zero is rejected. Index 0 with a positive count reads from the top
        // of the file.
        if (string.IsNullOrEmpty(logFileName) || (index == 0 && count == 0))
        {
          return BadRequest(new { Message = "Query parameters are not invalid when getting log content." });
        }

        // End with ".log" if "logFileName" only contains date of it
        if (!logFileName.EndsWith(".log"))
        {
          logFileName = logFileName + ".log";
        }

        // When scrolling up, the index is a negative number means the number of the files before the previous page.
        if (index < 0)
        {
          count = index + count;
          index = 0;
        }
        if (count <= 0)
        {
          return Ok();
        }

        // Null means the name resolves outside the log directory, for example a name containing ..
        // segments.
        string logFile = ResolveLogFilePath(logFileName);
        if (logFile == null)
        {
          return BadRequest(new { Message = "Log file name is invalid." });
        }
        // Reading is lazy, so only the first index + count lines are read. Each line must be a
        // JSON object; a line that fails to deserialize throws into the 400 branch.
        var logs = ReadAllLines(logFile)
          .Skip(index)
          .Take(count)
          .Select(line => JsonSerializer.Deserialize<LoggingContentDto>(line));
        IList<object> res = new List<object>();
        foreach (LoggingContentDto log in logs)
        {
          // An entry whose Timestamp does not parse keeps the formatted DateTime.MinValue.
          string dateTimeStr = DateTime.MinValue.ToString("yyyy-MM-dd H:mm:ss.fff zzz");
          if (DateTime.TryParse(log.Timestamp, out var dateTime))
          {
            dateTimeStr = dateTime.ToString("yyyy-MM-dd H:mm:ss.fff zzz");
          }
          // To back up to two formatted log information - original log entry and split fields.
          res.Add(new
          {
            Index = index++,
            Log = $"{dateTimeStr} [{log.Log4NetLevel}] [{log.SourceContext}] {log.Message}",
            Timestamp = dateTimeStr,
            log.SourceContext,
            log.Log4NetLevel,
            log.Message,
            log.Exception
          });
        }

        return Ok(res);
      }
      catch (Exception e)
      {
        return BadRequest(new { e.Message });
      }
    }

    [HttpGet("files/lastIndexPair/{logFileName}")]
    public ActionResult GetLastLogContentIndexPair(string logFileName, [FromQuery] int linesPerPage)
    {
      try
      {
        if (string.IsNullOrEmpty(logFileName) || linesPerPage <= 0)
        {
          return BadRequest(new { Message = "Query parameters are invalid when getting the index pair of last log content." });
        }

        // End with ".log" if "logFileName" only contains date of it
        if (!logFileName.EndsWith(".log"))
        {
          logFileName = logFileName + ".log";
        }

        string logFile = ResolveLogFilePath(logFileName);
        if (logFile == null)
        {
          return BadRequest(new { Message = "Log file name is invalid." });
        }
        int totalLines = CountAllLines(logFile);
        if (totalLines >= linesPerPage)
        {
          // Example: with 120 lines and 50 per page this returns Key 70 and Value 119, the
          // zero-based first and last lines of the last page.
          return Ok(new { Key = totalLines - linesPerPage, Value = totalLines - 1 });
        }

        // A file shorter than one page gives Key 0; an empty file gives Value -1.
        return Ok(new { Key = defaultLineIndex, Value = totalLines - 1 });
      }
      catch (Exception e)
      {
        return BadRequest(new { e.Message });
      }
    }

    [HttpGet("refresh-interval")]
    public ActionResult GetRefreshInterval()
    {
      return Ok(_refreshInterval);
    }

    // This function is much faster than reading all lines first then returning an IEnumerable<string>
    // through the use of IEnumerable<string> and generator pattern.
    private IEnumerable<string> ReadAllLines(string logFile)
    {
      // As opposed to calling StreamReader.ReadAllLines() to read the entire file
      // “200MB file read: -00:00:2.9399990 (~ 3 seconds)”
      // this provides an enumerable set of strings.  It reads each line one by one,
      // returning an IEnumerable, which allows it to stop reading further lines randomly.
      // Appears to be about the same speed (maybe marginally faster?) than calling __ReadAllLines()__
      // “200MB file read: -00:00:2.9093445 (~3 seconds)”
      // @see: https://duckduckgo.com/?q=c%23+read+all+the+lines+of+a+file.+enumerable+list&t=fpas&ia=web
      // @see: https://stackoverflow.com/questions/13649880/reading-large-files-in-c-sharp
      using (var fileStream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var streamReader = new StreamReader(fileStream))
        while (streamReader.ReadLine() is var current && current != null)
          yield return current;
    }

    /// <summary>
    /// Both paths are normalized with GetFullPath. The base gets a trailing separator so that a
    /// sibling folder whose name starts with the log folder's name fails the prefix check. The
    /// comparison ignores case.
    /// </summary>
    private string ResolveLogFilePath(string logFileName)
    {
      string baseDir = Path.GetFullPath(_logDirectory.FullName);
      if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
      {
        baseDir += Path.DirectorySeparatorChar;
      }
      string fullPath = Path.GetFullPath(Path.Combine(baseDir, logFileName));
      return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
    }

    /// <summary>
    /// Reads the whole file on every call, so the cost grows with file size.
    /// </summary>
    private int CountAllLines(string logFile)
    {
      int lineCount = 0;
      using (var fileStream = new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var streamReader = new StreamReader(fileStream))
      {
        while ((streamReader.ReadLine()) != null)
        {
          lineCount++;
        }
      }
      return lineCount;
    }
  }
}
