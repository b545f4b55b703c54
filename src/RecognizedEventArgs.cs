using Dalledor.Imaging;
using Recar2.Algorithms;

namespace Recar2
{
    /// <summary>
    /// Аргументы события распознавания.
    /// </summary>
    public class RecognizedEventArgs : System.EventArgs
    {
        #region Constructor

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="RecognizedEventArgs" />.
        /// </summary>
        /// <param name="videoChannel"><see cref="IVideoChannel" />, который распознал номер.</param>
        /// <param name="decision"><see cref="Algorithms.Decision" />, который содержит распознанный номер.</param>
        public RecognizedEventArgs(IVideoChannel videoChannel, Decision decision)
        {
            // Arguments are stored as given, without null checks; Matrix tolerates a null
            // Decision.
            Channel = videoChannel;
            Decision = decision;
        }

        #endregion // Constructor

        #region Properties

        /// <summary>
        /// Канал, с которого было принято распознавание.
        /// </summary>
        public IVideoChannel Channel { get; }

        /// <summary>
        /// Объект, который содержит распознанный номер.
        /// </summary>
        public Decision Decision { get; }

        /// <summary>
        /// Получает подходящую матрицу, соответствующую <see cref="Decision" />, <see cref="Decision.BestFrame" />.
        /// </summary>
        public IImageMatrix Matrix
        {
            get
            {
                // A null Decision, or a BestFrame that is not a FrameInfo, gives null here, so
                // Matrix also returns null.
                var bestFrame = Decision?.BestFrame as FrameInfo;
                // The color matrix is preferred and the gray one is only a fallback; the cast
                // gives both operands of ?? a common type.
                return bestFrame?.ColorMatrix ?? (IImageMatrix) bestFrame?.GrayMatrix;
            }
        }

        #endregion Properties

        #region Object methods

        /// <summary>
        /// Возвращает строковое представление объекта.
        /// </summary>
        public override string ToString() => $"cam:{Channel} - {Decision.Plate.Number}";

        #endregion Object methods
    }
}
