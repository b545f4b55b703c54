/*
 * Runs plate recognition on one image matrix through a shared ProcessRfmUnit and returns each
 * plate as text, stencil and probability. A variant is kept only if its stencil accepts its text
 * and at most one symbol was unrecognized. If the unit is already disposed, the method returns
 * null, not an empty array.
 */
using System.Linq;
using System.Threading;
using Dalledor.Imaging;
using Dalledor.Verify;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    internal sealed class ImageProcessed : IImageProcessed
    {
        private const int MaxUnrecognizedSymbolCount = 1;
        private readonly ProcessRfmUnit _processUnit;
        private readonly ConvenientMatrixPreparation _convenient;

        public ImageProcessed(ProcessRfmUnit processUnit)
        {
            Argument.IsNotNull(processUnit, nameof(processUnit));

            _processUnit = processUnit;
            _convenient = new ConvenientMatrixPreparationProvider().Algorithm;
        }

        public Plate[] Process(IImageMatrix matrix, ConvenientMatrixPreparationConfiguration configuration, CancellationToken cancellationToken)
        {
            if (_processUnit.IsDisposed)
            {
                return null;
            }
            _convenient.Configuration = configuration;
            // Locking on the unit instance serialises image processing for every caller that locks
            // the same unit.
            lock (_processUnit)
            {
                // ToArray runs inside the lock, so the whole query, filtering included, is
                // evaluated while the unit is held.
                return
                    _processUnit.ProcessImage(matrix, _convenient, cancellationToken)
                        .Where(
                            v => v.Variant.Stencil.IsCorrectNumber(v.Variant.ToText())
                                && v.Variant.UnrecognizedSymbolCount <= MaxUnrecognizedSymbolCount)
                        .Select(v => new Plate(v.Variant.ToText(), v.Variant.Stencil, v.Variant.Estimate.Probability))
                        .ToArray();
            }
        }
    }
}
