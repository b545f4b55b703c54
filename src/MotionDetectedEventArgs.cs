/*
 * Event data for a video channel that tells whether motion is present and carries a matrix; only
 * this assembly can create it.
 */
using System;
using Dalledor.Imaging;

namespace Recar2
{
	public sealed class MotionDetectedEventArgs : EventArgs
	{
		internal MotionDetectedEventArgs(IVideoChannel videoChannel, Matrix matrix, Boolean haveMotion)
		{
			VideoChannel = videoChannel;
			Matrix = matrix;
			HaveMotion = haveMotion;
		}

		public Boolean HaveMotion { get; private set; }
		public Matrix Matrix { get; }
		public IVideoChannel VideoChannel { get; private set; }
	}
}
