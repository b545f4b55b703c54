/*
 * Matrix update event data that carries one extra object of any type alongside the timestamp.
 */
using Dalledor.Video;
using System;

namespace Recar2
{
	public class MatrixUpdatedEventArgsAdv : MatrixUpdatedEventArgs
	{
		public MatrixUpdatedEventArgsAdv(DateTime time, object misc) : base(time)
		{
			MISC = misc;
		}

		public object MISC
		{
			get;
		}
	}
}
