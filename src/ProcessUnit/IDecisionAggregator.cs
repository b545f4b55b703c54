/*
 * Collects decisions per channel with a keep duration and a frozen counter.
 */
using System;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    internal interface IDecisionAggregator
    {
        void AddDecision(IVideoChannel channel, Decision decision, TimeSpan keep, int frozenCounter);
    }
}
