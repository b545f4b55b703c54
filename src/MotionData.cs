/*
 * Holds one frame together with the start and end times of a motion.
 */
using System;
using Recar2.Algorithms;

namespace Recar2
{
	internal class MotionData
	{
		public readonly FrameInfo Frame = new FrameInfo();
		public DateTime MotionStart;
		public DateTime MotionEnd;
	}
}
