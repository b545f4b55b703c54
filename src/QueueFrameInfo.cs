/*
 * Mutable holder for a queued image matrix, its creation time and its numeric channel id.
 */
using System;
using Dalledor.Imaging;

namespace Recar2
{
	public class QueueFrameInfo
	{
		public QueueFrameInfo(IImageMatrix m, DateTime created, int channelId)
		{
			Created = created;
			ChannelId = channelId;
			Matrix = m;
		}

		public IImageMatrix Matrix;
		public DateTime Created;
		public int ChannelId;
	}
}
