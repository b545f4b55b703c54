/*
 * Blocks a decision by its movement direction, using three switches that a configuration object
 * sets; a blocked decision gets a fixed text reason and an unblocked one a null reason.
 */
using System;
using Recar2.Algorithms;

namespace Recar2.ProcessUnit
{
	public class DirectionalDecisionBlocker : IDecisionBlocker
	{
		internal DirectionalDecisionBlocker()
		{
		}

		public bool BlockUp { get; set; }
		public bool BlockDown { get; set; }
		public bool BlockUndefined { get; set; }

		public bool ShouldBlock(Decision decision, DateTime now, out string reason)
		{
			Dalledor.Verify.Argument.IsNotNull(decision, "decision");

			var block = false;
			switch (decision.MovementDirection)
			{
				case MovementDirection.Down:
					block = BlockDown;
					break;
				case MovementDirection.Up:
					block = BlockUp;
					break;
				case MovementDirection.Undefined:
					block = BlockUndefined;
					break;
				// Any direction value other than Down, Up or Undefined is treated like Undefined.
				default:
					block = BlockUndefined;
					break;
			}

			if(block)
			{
				reason = "некорректное направление движения";
				return true;
			}

			reason = null;
			return false;
		}
	}
}
