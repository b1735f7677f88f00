// Stand-in for fo-dicom 4: the logger base class (Dicom.Log) that DicomLogger derives from.
namespace Dicom.Log
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error,
        Fatal
    }

    public abstract class Logger
    {
        public abstract void Log(LogLevel level, string msg, params object[] args);
    }
}
