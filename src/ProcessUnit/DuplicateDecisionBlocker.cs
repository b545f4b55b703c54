/*
 * Blocks a decision that the shared decision helper reports as a duplicate for this video channel;
 * the channel is stored as given and passed to the helper unchanged.
 */
using System;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	public sealed class DuplicateDecisionBlocker : IDecisionBlocker
	{
		private readonly DecisionHelper _decisionHelper;

		private readonly IVideoChannel _videoChannel;

		internal DuplicateDecisionBlocker(DecisionHelper decisionHelper, IVideoChannel videoChannel)
		{
			Dalledor.Verify.Argument.IsNotNull(decisionHelper, "decisionHelper");

			_decisionHelper = decisionHelper;
			_videoChannel = videoChannel;
		}

		public BlockByPrevDecisionMode BlockByPrevDecisionMode { get; set; }

		public bool ShouldBlock(Decision decision, DateTime now, out string reason)
		{
			Dalledor.Verify.Argument.IsNotNull(decision, "decision");
			
			// Only the Last mode passes true as the helper's considerBlocked flag; every other
			// mode passes false.
			var considerBlocked = BlockByPrevDecisionMode == BlockByPrevDecisionMode.Last;
			if (_decisionHelper.IsDecisionDuplicated(_videoChannel, decision, considerBlocked))
			{
				reason = "previous decision duplicated";
				return true;
			}
			reason = null;
			return false;
		}
	}
}
