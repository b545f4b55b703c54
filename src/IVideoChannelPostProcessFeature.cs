using Dalledor.Video;

namespace Recar2
{
    /// <summary>
    /// Вызывается ПОСЛЕ обработки видеоизображения в алгоритме распознавания
    /// </summary>
    public interface IVideoChannelPostProcessFeature : IVideoChannelFeature
    {
        /// <summary>
        /// Same signature as the pre-process hook; only call timing distinguishes them.
        /// </summary>
        void OnMatrixUpdated(MatrixUpdatedEventArgs e);
    }
}
