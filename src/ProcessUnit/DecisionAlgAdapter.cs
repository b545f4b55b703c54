/*
 * Wraps a DecisionAlg and passes its calls straight through. When it is built with
 * denormalizeToCyrillic, the plate text of each returned Decision is first run through
 * PlateDenormalizer.ConvertToCyrillic. DecisionTimeout and ClearBuffer always go directly to the
 * wrapped algorithm.
 */
using System.Collections.Generic;
using System.Linq;
using Dalledor.Verify;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    public class DecisionAlgAdapter : IDecisionAlg
    {
        private readonly bool _denormalizeToCyrillic;
        public DecisionAlg Algorithm { get; }
        public int DecisionTimeout => Algorithm.DecisionTimeout;

        public DecisionAlgAdapter(DecisionAlg algorithm, bool denormalizeToCyrillic = false)
        {
            Argument.IsNotNull(algorithm, nameof(algorithm));

            Algorithm = algorithm;
            _denormalizeToCyrillic = denormalizeToCyrillic;
        }

        public IReadOnlyCollection<Decision> Process(IReadOnlyCollection<SRVariant> variants)
        {
            // With conversion on, the sequence is materialised with ToArray. The caller then gets
            // a new array of converted decisions instead of the algorithm's own collection.
            return _denormalizeToCyrillic ? Algorithm.Process(variants).Select(Denormalize).ToArray() : Algorithm.Process(variants);
        }

        public IEnumerable<Decision> ProcessFrame(IFrameInfo frame, MotionResult haveMotion)
        {
            return _denormalizeToCyrillic ? Algorithm.ProcessFrame(frame, haveMotion).Select(Denormalize).ToArray() : Algorithm.ProcessFrame(frame, haveMotion);
        }

        public void ClearBuffer()
        {
            Algorithm.ClearBuffer();
        }

        /// <summary>
        /// Builds the result through the decision's own Clone, passing the converted plate text as
        /// the only change.
        /// </summary>
        private static Decision Denormalize(Decision decision)
        {
            return decision.Clone(PlateDenormalizer.ConvertToCyrillic(decision.Plate));
        }
    }
}
