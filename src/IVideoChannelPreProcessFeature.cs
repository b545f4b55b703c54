using Dalledor.Video;

namespace Recar2
{
    /// <summary>
    /// Вызывается ДО обработки видеоизображения в алгоритме распознавания
    /// </summary>
    public interface IVideoChannelPreProcessFeature : IVideoChannelFeature
    {
        /// <summary>
        /// A class implementing both hooks needs explicit implementations, or one method serves
        /// both.
        /// </summary>
        void OnMatrixUpdated(MatrixUpdatedEventArgs e);
    }
}
