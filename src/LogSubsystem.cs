/*
 * Sets up logging for the process. The root logger takes all levels and gets a LogView appender
 * plus four rolling file appenders in the log directory. The files split output by level or by
 * logger: a general log for Info to Fatal, a debug log with no filter, an error log for Warn to
 * Fatal with stack traces, and a report log that takes only the "WorkReport" logger. Initialize
 * returns a token whose Dispose detaches and disposes every appender it added. If building a file
 * appender fails, the error is logged and the token still covers the appenders added before the
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

using Dalledor.Diagnostics;
using Dalledor.Diagnostics.Logs;
using Dalledor.Framework;
using Dalledor.Verify;

namespace Recar2
{
internal static class LogSubsystem
{
    private static readonly ILog Log = LogManager.GetLog(typeof(LogSubsystem));

    public static IDisposable Initialize(AssemblyInfo assemblyInfo, String logDirectory)
    {
        Argument.IsNotNull(assemblyInfo, "assemblyInfo");

        // инициализируем параметры журналирования
        var repo = LogManager.GetRepository();
        // Level.All on the root lets every event reach the appenders, so each appender's own
        // filter decides what it writes.
        repo.RootLogger.EffectiveLevel = Level.All;
        var appenders = new List<IAppender>();

        // добавление аппендеров в LogView, если он включен в сборку
        var lvAppender = new LogViewAppender();
        // Added before the try block, so the LogView appender stays attached even when the file
        // setup below throws.
        repo.RootLogger.AddAppender(lvAppender);
        appenders.Add(lvAppender);

        try
        {
            // A null or empty directory falls back to a "logs" directory built from the assembly
            // location.
            logDirectory = String.IsNullOrEmpty(logDirectory) ? DirectoryNameGenerator.FromAssemblyLocation("logs") : logDirectory;
            string appFullName = assemblyInfo.GetApplicationFullName();
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            // File names come from the executing assembly. For example, recar2.dll gives
            // recar2.log here and recar2.dbg.log for the debug log; ChangeExtension on this path
            // gives recar2.err.log and recar2.report.log.
            string logFileName = Path.ChangeExtension(Path.GetFileName(thisAssembly.Location), "log");
            string logFilePath = Path.Combine(logDirectory, logFileName);

            // общий журнал
            var fa = new FileAppender(logFilePath) {MaxFileCount = 10, MaxFileSize = 10*1024*1024};
            fa.Layout = new FileLayout
            {
                Header =
                    String.Format(CultureInfo.InvariantCulture, "=== Begin log [{0}] ====", appFullName),
                Footer =
                    String.Format(CultureInfo.InvariantCulture, "=== End log [{0}] ======", appFullName),
                StackTraceEnable = false,
                InnerExceptionsEnable = true
            };
            // Only Info through Fatal go to the general log; lower levels reach only the debug log
            // and LogView.
            fa.AddFilter(new LevelRangeFilter(Level.Info, Level.Fatal));
            repo.RootLogger.AddAppender(fa);
            appenders.Add(fa);

            string logDebugFileName = Path.ChangeExtension(Path.GetFileName(thisAssembly.Location), "dbg.log");
            // No filter is added, so the debug log takes every level; it rolls over within 5 files
            // of 5*1024*1024 bytes each.
            fa = new FileAppender(Path.Combine(logDirectory, logDebugFileName)) {MaxFileCount = 5, MaxFileSize = 5*1024*1024};
            fa.Layout = new FileLayout
            {
                Header = String.Format(CultureInfo.InvariantCulture, "=== Begin log [{0}] ====", appFullName),
                Footer = String.Format(CultureInfo.InvariantCulture, "=== End log [{0}] ======", appFullName),
                StackTraceEnable = false,
                InnerExceptionsEnable = true
            };
            repo.RootLogger.AddAppender(fa);
            appenders.Add(fa);

            // журнал ошибок
            string errLogFilePath = Path.ChangeExtension(logFilePath, "err.log");
            // The error log keeps Warn through Fatal and is the only file layout with
            // StackTraceEnable set.
            fa = new FileAppender(errLogFilePath) {MaxFileCount = 10, MaxFileSize = 10*1024*1024};
            fa.Layout = new FileLayout
            {
                Header =
                    String.Format(CultureInfo.InvariantCulture, "=== Begin log [{0}] ====", appFullName),
                Footer =
                    String.Format(CultureInfo.InvariantCulture, "=== End log [{0}] ======", appFullName),
                StackTraceEnable = true,
                InnerExceptionsEnable = true
            };
            fa.AddFilter(new LevelRangeFilter(Level.Warn, Level.Fatal));
            repo.RootLogger.AddAppender(fa);
            appenders.Add(fa);

            // журнал отчетов о работе системы (метрик)
            string logReportFilePath = Path.ChangeExtension(logFilePath, "report.log");
            fa = new FileAppender(logReportFilePath) {MaxFileCount = 2, MaxFileSize = 10 * 1024 * 1024};
            fa.Layout = new FileLayout
            {
                Header =
                    String.Format(CultureInfo.InvariantCulture, "=== Begin log [{0}] ====", appFullName),
                Footer =
                    String.Format(CultureInfo.InvariantCulture, "=== End log [{0}] ======", appFullName),
                StackTraceEnable = false,
                InnerExceptionsEnable = false
            };
            // With AllowAllLoggers off, only events from the "WorkReport" logger used by
            // KernelWorkReporter reach the report file.
            var filter = new ConfigurableFilter();
            filter.AllowAllLoggers = false;
            filter.AllowedLoggers = new String[] { "WorkReport" };
            fa.AddFilter(filter);
            repo.RootLogger.AddAppender(fa);
            appenders.Add(fa);
        }
        catch (Exception ex) when (!ex.IsCritical())
        {
            // Non-critical failures are logged instead of thrown, so startup goes on with the
            // appenders already attached; critical exceptions propagate.
            Log.Error("Kernel: failed to initialize logging subsystem.", ex);
        }
        // The token gets the same list, so disposing it removes exactly what was attached here.
        return new LogSubsystemToken(appenders);
    }

    /// <summary>
    /// Handle returned by Initialize; _isDisposed makes a second Dispose do nothing.
    /// </summary>
    private sealed class LogSubsystemToken : IDisposable
    {
        private readonly IReadOnlyList<IAppender> _appenders;
        private Boolean _isDisposed;

        public LogSubsystemToken(IReadOnlyList<IAppender> appenders)
        {
            _appenders = appenders;
        }

        public void Dispose()
        {
            if (!_isDisposed)
            {
                var repo = LogManager.GetRepository();
                foreach (var appender in _appenders)
                {
                    // Each appender is handled in its own try, so one failed removal does not
                    // leave the remaining appenders attached.
                    try
                    {
                        repo.RootLogger.RemoveAppender(appender);
                        (appender as IDisposable)?.Dispose();
                    }
                    catch (Exception ex) when (!ex.IsCritical())
                    {
                        Log.Error("Failed to remove log appender.", ex);
                    }
                }
                _isDisposed = true;
            }
        }
    }
}
}
