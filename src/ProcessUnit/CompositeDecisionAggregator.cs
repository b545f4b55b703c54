/*
 * Forwards each decision to every aggregator it was built with, so callers can treat several
 * aggregators as one. Null entries are dropped once, at construction, and the forwarding order is
 * the order given to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalledor.Verify;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
    internal class CompositeDecisionAggregator : IDecisionAggregator
    {
        private readonly IReadOnlyList<IDecisionAggregator> _decisionAggregators;

        public CompositeDecisionAggregator(params IDecisionAggregator[] decisionAggregators)
        {
            Argument.IsNotNull(decisionAggregators, nameof(decisionAggregators));

            _decisionAggregators = decisionAggregators.Where(a => a != null).ToArray();
        }

        public void AddDecision(IVideoChannel channel, Decision decision, TimeSpan keep, int frozenCounter)
        {
            foreach (var agg in _decisionAggregators)
                agg.AddDecision(channel, decision, keep, frozenCounter);
        }
    }
}
