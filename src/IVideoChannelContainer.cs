/*
 * Internal holder of the read-only list of video channels.
 */
using System.Collections.Generic;

namespace Recar2
{
    internal interface IVideoChannelContainer
    {
        IReadOnlyList<VideoChannel> VideoChannels { get; }
    }
}
