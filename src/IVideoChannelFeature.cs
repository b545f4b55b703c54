/*
 * Base contract for per-channel features; it exposes only a name.
 */
using Dalledor.Video;

namespace Recar2
{
    public interface IVideoChannelFeature
    {
        string Name { get; }
    }
}
