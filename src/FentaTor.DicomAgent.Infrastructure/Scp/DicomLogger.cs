/*
 * Adapts the DICOM library's logger to a Microsoft.Extensions.Logging ILogger, mapping each
 * library level onto the matching ILogger call. Info passes only when the first argument is the
 * agent tag, so library Info messages are dropped while the agent's own tagged summaries get
 * through.
 */
using Dicom.Log;
using Microsoft.Extensions.Logging;
using System.Linq;
using LogLevel = Dicom.Log.LogLevel;

namespace FentaTor.DicomAgent.Infrastructure.Scp
{
    public class DicomLogger : Logger, IDicomLogger
    {
        private readonly ILogger _logger;

        public const string FENTATOR_DICOM_AGENT_TAG = "FentaTor DICOM Agent";

        public DicomLogger(ILogger logger)
        {
            _logger = logger;
        }

        public override void Log(LogLevel level, string msg, params object[] args)
        {
            // A level without a case here, such as Verbose, is written nowhere.
            switch (level)
            {
                case LogLevel.Debug:
                    _logger.LogDebug(msg, args);
                    break;
                case LogLevel.Info:
                    if (args?.Length > 0 && args[0] is string tag && tag == FENTATOR_DICOM_AGENT_TAG)
                    {
                        // Skip(1) drops the tag so the remaining arguments line up with the
                        // message placeholders. For example, Log(Info, "x", tag) logs "x" with no
                        // arguments.
                        _logger.LogInformation(msg, args.Skip(1).ToArray());
                    }
                    break;
                case LogLevel.Warning:
                    _logger.LogWarning(msg, args);
                    break;
                case LogLevel.Error:
                    _logger.LogError(msg, args);
                    break;
                case LogLevel.Fatal:
                    _logger.LogCritical(msg, args);
                    break;
            }
        }
    }
}
