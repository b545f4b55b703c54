/*
 * Starts the integrated log subsystem on a fresh folder and writes through two loggers. It then
 * disposes the returned token and checks which of the four files each line landed in, and that
 * every file ends with the closing banner.
 */
using System;
using System.IO;
using Dalledor.Diagnostics.Logs;
using Dalledor.Framework;
using Xunit;

namespace Recar2.Tests
{
    public class LogSubsystemTests
    {
        [Fact]
        public void IntegratedLogsRouteLevelsAndLoggersToTheirFiles()
        {
            var folder = TestFolder.Create();
            var token = LogSubsystem.Initialize(new AssemblyInfo(typeof(Kernel).Assembly), folder);
            var log = LogManager.GetLog("Recar2.Tests.Logs");

            log.Debug("debug line");
            log.Warn("warn line", Thrown());
            LogManager.GetLog("WorkReport").Info("report line");
            // Disposing the token closes the logs; the files are read only after this, so their
            // contents, banner included, are complete.
            token.Dispose();

            var main = File.ReadAllText(Path.Combine(folder, "Recar2.Kernel.log"));
            var debug = File.ReadAllText(Path.Combine(folder, "Recar2.Kernel.dbg.log"));
            var errors = File.ReadAllText(Path.Combine(folder, "Recar2.Kernel.err.log"));
            var report = File.ReadAllText(Path.Combine(folder, "Recar2.Kernel.report.log"));
            Assert.DoesNotContain("debug line", main);
            Assert.Contains("debug line", debug);
            Assert.DoesNotContain("debug line", errors);
            Assert.Contains("WARN  [Recar2.Tests.Logs] warn line", errors);
            // The name of Thrown can only appear through the exception's stack trace, so this
            // shows the trace goes to the error file and not to the main one.
            Assert.Contains(nameof(Thrown), errors);
            Assert.DoesNotContain(nameof(Thrown), main);
            Assert.Contains("report line", report);
            Assert.DoesNotContain("warn line", report);
            foreach (var text in new[] { main, debug, errors, report })
                Assert.Matches(@"=== End log \[Recar2 [^\]]+\] ======\s*$", text);
        }

        /// <summary>
        /// Throws and catches so that the returned exception carries a real stack trace.
        /// </summary>
        private static Exception Thrown()
        {
            try
            {
                throw new InvalidOperationException("failure");
            }
            catch (InvalidOperationException exception)
            {
                return exception;
            }
        }
    }
}
