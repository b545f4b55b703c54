/*
 * Combines several decision blockers into one: ShouldBlock asks each in the order given and stops
 * at the first that blocks, reporting that blocker's reason.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	internal sealed class CompositeDecisionBlocker : IDecisionBlocker
	{
		private readonly IDecisionBlocker[] _decisionBlockers;

		public CompositeDecisionBlocker(params IDecisionBlocker[] decisionBlockers)
		{
			Dalledor.Verify.Argument.IsNotNull(decisionBlockers, "decisionBlockers");

			// Null entries are dropped here, so ShouldBlock need not check them; an empty list
			// never blocks.
			_decisionBlockers = decisionBlockers.Where(b => b != null).ToArray();
		}

		public bool ShouldBlock(Decision decision, DateTime now, out string reason)
		{
			Dalledor.Verify.Argument.IsNotNull(decision, "decision");

			foreach (var decisionBlocker in _decisionBlockers)
			{
				if (decisionBlocker.ShouldBlock(decision, now, out reason))
				{
					return true;
				}
			}
			reason = null;
			return false;
		}
	}
}
