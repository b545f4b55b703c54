/*
 * Holds five plain settable values: total and missing frame counts, their Last counterparts, and
 * Fps.
 */
using System;

namespace Recar2.ProcessUnit
{
	public sealed class ProcessUnitPerformanceData
	{
		public UInt64 TotalFrameCount { get; set; }
		public UInt64 MissingFrameCount { get; set; }
		public UInt64 LastTotalFrameCount { get; set; }
		public UInt64 LastMissingFrameCount { get; set; }
		public double Fps { get; set; }
	}
}
