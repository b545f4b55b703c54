/*
 * Disposable per-channel context giving features the channel id, name, log and video source, its
 * current matrix and optional color matrix, a working flag and start and stop events.
 */
using System;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Video;

namespace Recar2
{
    public interface IVideoChannelContext : IDisposable
    {
        event EventHandler VideoChannelStarted;
        event EventHandler VideoChannelStopped;

        ILog Log { get; }

        int VideoChannelId { get; }
        string VideoChannelName { get; }

        Matrix Matrix { get; }
        ColorMatrix ColorMatrix { get; }
        bool IsColorMatrixAvailable { get; }
        IVideoSource VideoSource { get; }

        bool IsWorking { get; }
    }
}
