/*
 * Decision blocker that rejects a decision when it is enabled and the decision helper judges the
 * decision frozen, meaning the plate sits where a previous one was. The helper gets the video
 * channel and the PlateZoneIntersection value. Counter is not read by this class.
 */
using System;
using Dalledor;
using Verify = Dalledor.Verify;
using Recar2.Algorithms;
using Recar2.ProcessUnit;

namespace Recar2.DecisionBlocker
{
    public sealed class FrozenDecisionBlocker : IDecisionBlocker
    {
        private readonly DecisionHelper _decisionHelper;
        private readonly IVideoChannel _videoChannel;

        public bool Enabled { get; set; }
        public int Counter { get; set; }
        public double PlateZoneIntersection { get; set; }

        internal FrozenDecisionBlocker(DecisionHelper decisionHelper, IVideoChannel videoChannel)
        {
            Verify.Argument.IsNotNull(decisionHelper, "decisionHelper");

            _decisionHelper = decisionHelper;
            _videoChannel = videoChannel;
        }

        public bool ShouldBlock(Decision decision, DateTime now, out string reason)
        {
            Verify.Argument.IsNotNull(decision, "decision");

            // When blocked, the reason explains why. Otherwise the reason is null and the decision
            // is allowed.
            if (Enabled && _decisionHelper.IsDecisionFrozen(_videoChannel, decision, PlateZoneIntersection))
            {
                reason = "plate has same location as previous decision";
                return true;
            }

            reason = null;
            return false;
        }
    }
}
