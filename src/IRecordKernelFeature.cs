/*
 * Kernel feature for manual recording; StopVideoRecord takes the info StartVideoRecord returned.
 */
namespace Recar2
{
    public interface IRecordKernelFeature : IKernelFeature
    {
        IManualVideoRecordInfo StartVideoRecord(VideoChannel channel, string filename);

        void StopVideoRecord(IManualVideoRecordInfo recordInfo);
    }
}
