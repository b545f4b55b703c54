// Stand-in for the Dalledor framework (outside code): log appenders, layout and filters of Dalledor.Diagnostics.Logs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Dalledor.Diagnostics.Logs
{
    /// <summary>
    /// Text layout of <see cref="FileAppender"/>: header and footer lines, stack traces and inner exceptions.
    /// </summary>
    public class FileLayout
    {
        public string Header { get; set; }

        public string Footer { get; set; }

        public bool StackTraceEnable { get; set; }

        public bool InnerExceptionsEnable { get; set; }

        /// <summary>
        /// "time level [logger] message", then the exception as the switches say.
        /// </summary>
        public string Format(LoggingEvent loggingEvent)
        {
            var text = new StringBuilder();
            text.AppendFormat(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}",
                loggingEvent.TimeStamp, loggingEvent.Level.ToString().ToUpperInvariant(), loggingEvent.LoggerName, loggingEvent.Message);

            for (var exception = loggingEvent.Exception; exception != null; exception = InnerExceptionsEnable ? exception.InnerException : null)
            {
                text.AppendLine();
                text.Append(exception == loggingEvent.Exception ? string.Empty : "---> ");
                text.AppendFormat("{0}: {1}", exception.GetType().FullName, exception.Message);
                if (StackTraceEnable && exception.StackTrace != null)
                    text.AppendLine().Append(exception.StackTrace);
            }

            return text.ToString();
        }
    }

    /// <summary>
    /// Writes events to a text file, rolled at <see cref="MaxFileSize"/> bytes, keeping <see cref="MaxFileCount"/> files.
    /// </summary>
    public class FileAppender : IAppender, IDisposable
    {
        private readonly List<IFilter> _filters = new List<IFilter>();
        private readonly string _fileName;
        private StreamWriter _writer;
        private bool _isDisposed;

        public FileAppender(string fileName)
        {
            Verify.Argument.IsNeitherNullNorEmpty(fileName, nameof(fileName));
            _fileName = fileName;
            Layout = new FileLayout();
        }

        public int MaxFileCount { get; set; } = 1;

        public int MaxFileSize { get; set; } = int.MaxValue;

        public FileLayout Layout { get; set; }

        public void AddFilter(IFilter filter)
        {
            Verify.Argument.IsNotNull(filter, nameof(filter));
            lock (_filters)
                _filters.Add(filter);
        }

        public void DoAppend(LoggingEvent loggingEvent)
        {
            lock (_filters)
            {
                if (_isDisposed || !_filters.All(f => f.Decide(loggingEvent)))
                    return;

                var line = Layout.Format(loggingEvent);
                Open();
                if (_writer.BaseStream.Length + line.Length > MaxFileSize)
                {
                    Close();
                    Roll();
                    Open();
                }

                _writer.WriteLine(line);
            }
        }

        /// <summary>
        /// Writes the footer and closes the file.
        /// </summary>
        public void Dispose()
        {
            lock (_filters)
            {
                if (_isDisposed)
                    return;
                Open();
                Close();
                _isDisposed = true;
            }
        }

        private void Open()
        {
            if (_writer != null)
                return;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_fileName)));
            _writer = new StreamWriter(new FileStream(_fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
            if (Layout.Header != null)
                _writer.WriteLine(Layout.Header);
        }

        private void Close()
        {
            if (Layout.Footer != null)
                _writer.WriteLine(Layout.Footer);
            _writer.Dispose();
            _writer = null;
        }

        private void Roll()
        {
            var last = _fileName + "." + (MaxFileCount - 1);
            if (File.Exists(last))
                File.Delete(last);
            for (var i = MaxFileCount - 2; i >= 0; i--)
            {
                var from = i == 0 ? _fileName : _fileName + "." + i;
                if (File.Exists(from))
                    File.Move(from, _fileName + "." + (i + 1));
            }

            if (File.Exists(_fileName))
                File.Delete(_fileName);
        }
    }

    /// <summary>
    /// Keeps the recent events in memory for a log view.
    /// </summary>
    public class LogViewAppender : IAppender
    {
        private const int Capacity = 1000;
        private readonly Queue<LoggingEvent> _events = new Queue<LoggingEvent>();

        // The kept events, oldest first.
        public LoggingEvent[] RecentEvents
        {
            get
            {
                lock (_events)
                    return _events.ToArray();
            }
        }

        public void DoAppend(LoggingEvent loggingEvent)
        {
            lock (_events)
            {
                _events.Enqueue(loggingEvent);
                if (_events.Count > Capacity)
                    _events.Dequeue();
            }
        }
    }

    /// <summary>
    /// Passes events with a level in [minimum, maximum].
    /// </summary>
    public class LevelRangeFilter : IFilter
    {
        private readonly Level _minimum;
        private readonly Level _maximum;

        public LevelRangeFilter(Level minimum, Level maximum)
        {
            _minimum = minimum;
            _maximum = maximum;
        }

        public bool Decide(LoggingEvent loggingEvent)
        {
            return _minimum <= loggingEvent.Level && loggingEvent.Level <= _maximum;
        }
    }

    /// <summary>
    /// Passes the events of the named loggers only, unless all loggers are allowed.
    /// </summary>
    public class ConfigurableFilter : IFilter
    {
        public bool AllowAllLoggers { get; set; } = true;

        public string[] AllowedLoggers { get; set; } = new string[0];

        public bool Decide(LoggingEvent loggingEvent)
        {
            return AllowAllLoggers || AllowedLoggers.Contains(loggingEvent.LoggerName);
        }
    }
}
