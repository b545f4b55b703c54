// SKELETON (to be replaced): Dalledor.Diagnostics.Logs.
using System;
using System.Threading;

namespace Dalledor.Diagnostics.Logs
{
    public interface ILog
    {
        void Debug(string message);
        void DebugFormat(string format, params object[] args);
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warn(string message);
        void Warn(string message, Exception exception);
        void Error(string message);
        void Error(string message, Exception exception);
        void Fatal(string message);
        void Fatal(string message, Exception exception);
    }

    public enum Level { All, Debug, Info, Warn, Error, Fatal, Off }

    public interface IAppender { }

    public interface IFilter { }

    public interface ILogger
    {
        Level EffectiveLevel { get; set; }
        void AddAppender(IAppender appender);
        void RemoveAppender(IAppender appender);
    }

    public interface ILogRepository
    {
        ILogger RootLogger { get; }
    }

    public static class LogManager
    {
        public static ILog GetCurrentClassLog() => throw new NotImplementedException();
        public static ILog GetLog(Type type) => throw new NotImplementedException();
        public static ILog GetLog(string name) => throw new NotImplementedException();
        public static ILogRepository GetRepository() => throw new NotImplementedException();
    }

    public class LogViewAppender : IAppender { }

    public class FileLayout
    {
        public string Header { get; set; }
        public string Footer { get; set; }
        public bool StackTraceEnable { get; set; }
        public bool InnerExceptionsEnable { get; set; }
    }

    public class FileAppender : IAppender
    {
        public FileAppender(string fileName) { }
        public int MaxFileCount { get; set; }
        public int MaxFileSize { get; set; }
        public FileLayout Layout { get; set; }
        public void AddFilter(IFilter filter) => throw new NotImplementedException();
    }

    public class LevelRangeFilter : IFilter
    {
        public LevelRangeFilter(Level minimum, Level maximum) { }
    }

    public class ConfigurableFilter : IFilter
    {
        public bool AllowAllLoggers { get; set; }
        public string[] AllowedLoggers { get; set; }
    }
}
