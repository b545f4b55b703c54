// Stand-in for the Dalledor framework (outside code): the logging core of Dalledor.Diagnostics.Logs
// (named loggers writing through the appenders of one root logger).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Dalledor.Diagnostics.Logs
{
    /// <summary>
    /// Log levels in increasing severity.
    /// </summary>
    public enum Level
    {
        All,
        Debug,
        Info,
        Warn,
        Error,
        Fatal,
        Off
    }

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

    /// <summary>
    /// Receives the events that pass the root logger.
    /// </summary>
    public interface IAppender
    {
        void DoAppend(LoggingEvent loggingEvent);
    }

    /// <summary>
    /// Decides whether an appender takes an event.
    /// </summary>
    public interface IFilter
    {
        // True when the appender takes the event.
        bool Decide(LoggingEvent loggingEvent);
    }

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

    /// <summary>
    /// One logged event.
    /// </summary>
    public sealed class LoggingEvent
    {
        public LoggingEvent(string loggerName, Level level, string message, Exception exception)
        {
            TimeStamp = DateTime.Now;
            LoggerName = loggerName;
            Level = level;
            Message = message;
            Exception = exception;
        }

        public DateTime TimeStamp { get; }

        public string LoggerName { get; }

        public Level Level { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// Factory of named loggers.
    /// </summary>
    public static class LogManager
    {
        private static readonly ConcurrentDictionary<string, ILog> Logs = new ConcurrentDictionary<string, ILog>();
        private static readonly Repository Root = new Repository();

        /// <summary>
        /// The logger named after the calling class.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLog()
        {
            return GetLog(new StackFrame(1, false).GetMethod().DeclaringType);
        }

        public static ILog GetLog(Type type)
        {
            Verify.Argument.IsNotNull(type, nameof(type));
            return GetLog(type.Namespace + "." + type.Name);
        }

        public static ILog GetLog(string name)
        {
            Verify.Argument.IsNotNull(name, nameof(name));
            return Logs.GetOrAdd(name, n => new Log(n, Root));
        }

        public static ILogRepository GetRepository()
        {
            return Root;
        }

        private sealed class Repository : ILogRepository, ILogger
        {
            private volatile IAppender[] _appenders = new IAppender[0];

            public ILogger RootLogger => this;

            public Level EffectiveLevel { get; set; }

            public void AddAppender(IAppender appender)
            {
                Verify.Argument.IsNotNull(appender, nameof(appender));
                lock (this)
                    _appenders = new List<IAppender>(_appenders) { appender }.ToArray();
            }

            public void RemoveAppender(IAppender appender)
            {
                lock (this)
                {
                    var appenders = new List<IAppender>(_appenders);
                    appenders.Remove(appender);
                    _appenders = appenders.ToArray();
                }
            }

            public void Append(string loggerName, Level level, string message, Exception exception)
            {
                var appenders = _appenders;
                if (level < EffectiveLevel || appenders.Length == 0)
                    return;

                var loggingEvent = new LoggingEvent(loggerName, level, message, exception);
                foreach (var appender in appenders)
                    appender.DoAppend(loggingEvent);
            }
        }

        private sealed class Log : ILog
        {
            private readonly string _name;
            private readonly Repository _repository;

            public Log(string name, Repository repository)
            {
                _name = name;
                _repository = repository;
            }

            public void Debug(string message) => _repository.Append(_name, Level.Debug, message, null);

            public void DebugFormat(string format, params object[] args) => Debug(Format(format, args));

            public void Info(string message) => _repository.Append(_name, Level.Info, message, null);

            public void InfoFormat(string format, params object[] args) => Info(Format(format, args));

            public void Warn(string message) => Warn(message, null);

            public void Warn(string message, Exception exception) => _repository.Append(_name, Level.Warn, message, exception);

            public void Error(string message) => Error(message, null);

            public void Error(string message, Exception exception) => _repository.Append(_name, Level.Error, message, exception);

            public void Fatal(string message) => Fatal(message, null);

            public void Fatal(string message, Exception exception) => _repository.Append(_name, Level.Fatal, message, exception);

            private static string Format(string format, object[] args)
            {
                return args == null || args.Length == 0 ? format : string.Format(CultureInfo.InvariantCulture, format, args);
            }
        }
    }
}
