using System.Threading;
using Dalledor.Imaging;
using Recar2.Algorithms;

namespace Recar2
{
    /// <summary>
    /// Распознавание номеров на отдельном изображении.
    /// </summary>
    public interface IImageProcessed
    {
        /// <summary>
        /// Распознает номера на изображении с указанной конфигурацией подготовки матрицы.
        /// </summary>
        Plate[] Process(IImageMatrix matrix, ConvenientMatrixPreparationConfiguration configuration, CancellationToken cancellationToken);
    }
}
