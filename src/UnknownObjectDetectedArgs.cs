/*
 * Event data carrying a camera channel, a sequence of frames and the times the object was detected
 * and lost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Recar2.Algorithms;

namespace Recar2
{
	public sealed class UnknownObjectDetectedArgs : EventArgs
	{
		internal UnknownObjectDetectedArgs(IVideoChannel videoChannel, IEnumerable<FrameInfo> frames, DateTime start, DateTime end)
		{
			Frames = frames;
			Detected = start;
			Lost = end;
			Camera = videoChannel;
		}

		public IVideoChannel Camera
		{
			get;
		}
		public IEnumerable<FrameInfo> Frames
		{
			get;
		}
		public DateTime Detected
		{
			get;
		}
		public DateTime Lost
		{
			get;
		}
		public override string ToString()
		{
			// Frames.Count() enumerates the sequence on every call.
			return string.Format("cam:{0}, {1} frames, [{2} - {3}]", Camera, Frames.Count(), Detected, Lost);
		}
	}
}
