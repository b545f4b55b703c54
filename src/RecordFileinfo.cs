/*
 * Describes a recorded file by its name, camera number, and start and end times.
 */
using System;

namespace Recar2
{
	//информация по записанному файлу
	internal class RecordFileinfo
	{
		public RecordFileinfo(string fname, DateTime start, DateTime end, Int32 camera)
		{
			Fname = fname;
			Start = start;
			End = end;
			Camera = camera;
		}

		public String Fname { get; private set; }
		public Int32 Camera { get; private set; }
		public DateTime Start { get; private set; }
		public DateTime End { get; private set; }

		/// <summary>
		/// Builds a Russian label with the camera and the time range, times written as HH-mm-ss
		/// dd.MM.yyyy; when start equals end, only the start is shown.
		/// </summary>
		public override string ToString()
		{
			if (this.End != this.Start)
				return String.Format("Кам {0} c {1:HH-mm-ss dd.MM.yyyy} по {2:HH-mm-ss dd.MM.yyyy}", this.Camera, this.Start, this.End);
			else
				return String.Format("Кам {0} c {1:HH-mm-ss dd.MM.yyyy}", this.Camera, this.Start);
		}
	}
}
