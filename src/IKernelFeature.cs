/*
 * Kernel add-on with start/stop, matrix update intake and a setup control factory.
 */
using Dalledor.Setup;

namespace Recar2
{
    public interface IKernelFeature
    {
        void Start();

        void Stop();

        void PushMatrix(ChannelMatrixUpdatedEventArgs args);

        ISetupControl CreateSetup();
    }
}
