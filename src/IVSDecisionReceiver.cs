/*
 * Consumer that takes decisions one call at a time.
 */
using Recar2.Algorithms;

namespace Recar2
{
    public interface IVSDecisionReceiver
    {
        void ProcessDecison(Decision d);
    }
}
