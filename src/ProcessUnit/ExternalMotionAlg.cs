/*
 * Turns a stream of external motion flags into motion edges. A flag that differs from the previous
 * call yields StartMotion or EndMotion, and an unchanged flag yields Present or NoPresent. The
 * remembered flag starts as false, so a first call with true reports StartMotion.
 */
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    internal sealed class ExternalMotionAlg
    {
        private bool _prevHasMotion;

        public MotionResult IsMotion(bool externalHasMotion)
        {
            if (externalHasMotion != _prevHasMotion)
            {
                _prevHasMotion = externalHasMotion;
                return externalHasMotion ? MotionResult.StartMotion : MotionResult.EndMotion;
            }
            return externalHasMotion ? MotionResult.Present : MotionResult.NoPresent;
        }
    }
}
