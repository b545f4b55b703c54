/*
 * Writes periodic work reports to the "WorkReport" log: memory usage plus, for each video channel
 * that has counted frames, its missing-frame count, the missing share as a percentage, and FPS.
 * The timer makes the first report at once and then one every interval. The kernel's Stopping
 * event and Dispose each add one more report, and Dispose then stops the timer.
 */
using System;
using System.Threading;

using Dalledor.Diagnostics.Logs;
using Dalledor.Verify;

namespace Recar2
{
internal sealed class KernelWorkReporter : IDisposable
{
    private readonly Kernel _kernel;
    private readonly Timer _timer;
    private bool _isDisposed;

    public KernelWorkReporter(Kernel kernel, TimeSpan interval)
    {
        Argument.IsNotNull(kernel, "kernel");

        Log.Info("Recognition kernel loaded.");
        _kernel = kernel;
        // Adds a report when the kernel raises Stopping, on top of the timer ticks.
        _kernel.Stopping += (sender, args) => OnLog(this);
        // A due time of TimeSpan.Zero makes the first report fire immediately rather than after
        // one interval.
        _timer = new Timer(OnLog, null, TimeSpan.Zero, interval);
    }

    public KernelWorkReporter(Kernel kernel) : this(kernel, TimeSpan.FromMinutes(5))
    {
    }

    private void OnLog(object state)
    {
        Log.InfoFormat(SystemInfo.GetMemoryUsageText());

        foreach (VideoChannel channel in _kernel.VideoChannels)
        {
            ProcessUnit.ProcessUnitPerformanceData performanceData = channel.ProcessUnit?.PerformanceData;
            // Skipping a zero total keeps the percentage finite. For example, 5 missing out of 200
            // gives 5/200*100 = 2.5, printed as 2.5%.
            if (performanceData != null && performanceData.TotalFrameCount != 0)
            {
                Log.Info(
                    $"{channel}: missing {performanceData.MissingFrameCount} frames from {performanceData.TotalFrameCount} ({(double) performanceData.MissingFrameCount/
                        performanceData.TotalFrameCount*100:0.0}%). FPS: {performanceData.Fps:0.0}.");
            }
        }
    }

    public void Dispose()
    {
        if (!_isDisposed)
        {
            OnLog(null);
            _timer.Dispose();
            Log.Info("Recognition kernel unloaded.");
            _isDisposed = true;
        }
    }

    /// <summary>
    /// The report file appender in LogSubsystem lets through only this logger name.
    /// </summary>
    private static readonly ILog Log = LogManager.GetLog("WorkReport");
}
}
