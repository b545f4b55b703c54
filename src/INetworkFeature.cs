/*
 * Video channel feature exposing a settable enabled flag and port number.
 */
using Dalledor.Diagnostics.Logs;
using Dalledor.Setup;
using Dalledor.Storage;

namespace Recar2
{
    public interface INetworkFeature : IVideoChannelFeature
    {
        bool IsEnabled { get; set; }

        int Port { get; set; }
    }
}
