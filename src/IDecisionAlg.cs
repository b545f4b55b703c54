using System.Collections.Generic;
using Recar2.Algorithms;

namespace Recar2
{
    /// <summary>
    /// Decisions come either from a batch of variants or frame by frame; ClearBuffer empties
    /// buffered ones.
    /// </summary>
    public interface IDecisionAlg
    {
        int DecisionTimeout { get; }

        IReadOnlyCollection<Decision> Process(IReadOnlyCollection<SRVariant> variants);

        /// <summary>
        /// Получает кадр и покадровую разметку и возвращает список решений
        /// </summary>
        IEnumerable<Decision> ProcessFrame(IFrameInfo frame, MotionResult motion);

        /// <summary>
        /// Очищает буфер решений
        /// </summary>
        void ClearBuffer();
    }
}
