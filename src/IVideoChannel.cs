/*
 * Read view of a video channel: id, editable name, mode, group, vehicle directions, log and
 * current video source, with an event raised when that source changes.
 */
using System;
using Dalledor;
using Recar2.Algorithms;
using Dalledor.Diagnostics.Logs;
using Dalledor.Video;

namespace Recar2
{
    public interface IVideoChannel
    {
        event EventHandler VideoSourceChanged;

        int Id { get; }

        string ChannelName { get; set; }

        VideoChannelMode Mode { get; }

        VideoChannelGroup Group { get; }

        VehicleDirections VehicleDirections { get; }

        ILog Log { get; }

        IVideoSource VideoSource { get; }
    }
}
