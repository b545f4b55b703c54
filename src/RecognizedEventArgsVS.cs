/*
 * Event data carrying a recognition decision and its timestamp, both fixed at construction.
 */
using System;

namespace Recar2
{
	public class RecognizedEventArgsVS : EventArgs
	{
		public DateTime TimeStamp
		{
			get;
		}
		public Algorithms.Decision Decision
		{
			get;
		}

		public RecognizedEventArgsVS(Algorithms.Decision decision, DateTime timeStamp)
		{
			Decision = decision;
			TimeStamp = timeStamp;
		}
	}
}
