/*
 * Bundles the algorithm instances a processing unit uses (car detection, plate localization,
 * recognition, motion and decision) plus a disposed flag.
 */
using Recar2.Algorithms;
using Recar2.Algorithms.Classic;
using Dalledor.Ocr.PlateLocalization;

namespace Recar2
{
    public interface IProcessUnitAlgorithms
    {
        CarDetector CarDetector { get; }
        PlateLocalizationAlg PlateLocalizationAlg { get; }
        IRecognitionAlgorithm RecognitionAlgorithm { get; }
        IMotionAlg MotionAlg { get; }
        IDecisionAlg DecisionAlg { get; }
        bool IsDisposed { get; }
    }
}
