/*
 * Stamps the current time and channel name onto frames, and throttles the frames handed to a
 * processing unit. AddTimestampFeature works on each matrix update while Utils.ShowDateWithCam is
 * on. It draws the text into a cached bitmap taken from the top-right corner of the frame. It then
 * writes that patch back into the color matrix, or into the grayscale matrix when no color frame
 * is available. FpsLimiter sits in front of a ProcessRfmUnit and forwards a frame only once the
 * interval derived from Limit has passed, carrying any overshoot into the next wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Video;
using Recar2.Algorithms;
using Recar2.RFM;

namespace Recar2
{
	internal sealed class AddTimestampFeature : IVideoChannelFeature, IVideoChannelPreProcessFeature
	{
		/// <summary>
		/// Drawing surface reused across frames; it is replaced, with the old one disposed first,
		/// only when the patch size changes or a fill fails.
		/// </summary>
		private Bitmap _bmpMetaData;
		private readonly ColorMatrix _matrixColorSmall = new ColorMatrix();

		public AddTimestampFeature(IVideoChannelContext videoChannelContext)
		{
			Verify.Argument.IsNotNull(videoChannelContext, "videoChannelContext");
			VideoChannelContext = videoChannelContext;
		}

		private IVideoChannelContext VideoChannelContext
		{
			get;
		}

		public string Name
		{
			get
			{
				return "AddTimestamp";
			}
		}

		public void OnMatrixUpdated(MatrixUpdatedEventArgs e)
		{
			if (Utils.ShowDateWithCam)
			{
				Matrix grayMatrix = VideoChannelContext.Matrix;
				// Frames of 50x30 or smaller are left untouched.
				if (grayMatrix != null && grayMatrix.Width > 50 && grayMatrix.Height > 30)
				{
					var colorMatrix = VideoChannelContext.ColorMatrix;
					try
					{
						// The text is the time as HH:mm:ss dd.MM.yyyy, an underscore and the
						// channel name, so the patch width depends on the name's length.
						string str = DateTime.Now.ToString("HH:mm:ss dd.MM.yyyy") + "_" + VideoChannelContext.VideoChannelName;
						int left = 0;
						int top = 0;
						int width = 160;
						int height = Utils.GetHeight(grayMatrix.Width);
						// The patch is right-aligned with a 5-pixel margin and placed 5 pixels
						// from the top. Its width is the per-character size for this frame width
						// times the text length. For example, if GetSimSizeOnImage gave 8 and the
						// text had 24 characters on a 640-wide frame, width would be 192 and left
						// 640 - 5 - 192 = 443.
						left = grayMatrix.Width - 5 - Convert.ToInt32(Utils.GetSimSizeOnImage(grayMatrix.Width) * str.Length);
						width = Convert.ToInt32(Utils.GetSimSizeOnImage(grayMatrix.Width) * str.Length);
						top = 5;
						Rectangle rect = new Rectangle(left, top, width, height);
						if (_bmpMetaData == null || _bmpMetaData.Width != rect.Width || _bmpMetaData.Height != rect.Height)
						{
							if (_bmpMetaData != null)
							{
								_bmpMetaData.Dispose();
							}
							_bmpMetaData = new Bitmap(rect.Width, rect.Height);
						}
						if (VideoChannelContext.IsColorMatrixAvailable)
						{
							// FillBitmap copies the frame region into the cached bitmap; when it
							// reports false, a fresh bitmap is created from that region so the
							// text is drawn over the current pixels.
							if (!colorMatrix.FillBitmap(_bmpMetaData, rect))
							{
								if (_bmpMetaData != null)
								{
									_bmpMetaData.Dispose();
								}
								_bmpMetaData = colorMatrix.CreateBitmap(rect);
							}
							Utils.AddMetaDataToImage(_bmpMetaData, str, colorMatrix.Width);
							_matrixColorSmall.Load(_bmpMetaData);
							// Only the patch area of the frame is overwritten: the scratch matrix,
							// from origin 0,0 at patch size, lands at the rectangle's position.
							_matrixColorSmall.CopyTo(colorMatrix, new Rectangle(0, 0, rect.Width, rect.Height), rect.X, rect.Y);
						}
						else
						{
							// Without a color frame, the grayscale frame is first copied into the
							// context's color matrix so the bitmap can be filled from it; the
							// stamped patch then goes back into the grayscale matrix.
							grayMatrix.CopyTo(VideoChannelContext.ColorMatrix);
							if (!VideoChannelContext.ColorMatrix.FillBitmap(_bmpMetaData, rect))
							{
								if (_bmpMetaData != null)
								{
									_bmpMetaData.Dispose();
								}
								_bmpMetaData = VideoChannelContext.ColorMatrix.CreateBitmap(rect);
							}
							Utils.AddMetaDataToImage(_bmpMetaData, str, colorMatrix.Width);
							_matrixColorSmall.Load(_bmpMetaData);
							_matrixColorSmall.CopyTo(grayMatrix, new Rectangle(0, 0, rect.Width, rect.Height), rect.X, rect.Y);
						}
					}
					catch (Exception exception) when (!exception.IsCritical())
					{
						// Non-critical failures are logged and the frame keeps whatever was
						// written before the failure; critical exceptions propagate.
						VideoChannelContext.Log.Error("AddTimestampFeature.OnMatrixUpdated() failed.", exception);
					}
				}
			}
		}
	}

	/// <summary>
	/// служебный класс для оценки возможности передачи очередного кадра алгоритмам основного конвейера
	/// с ограничением частоты кадров и компенсацией накопленной задержки
	/// </summary>
	internal sealed class FpsLimiter
	{
		public FpsLimiter(ProcessRfmUnit processUnit)
		{
			Verify.Argument.IsNotNull(processUnit, "processUnit");
			ProcessUnit = processUnit;
			Stopwatch = new Stopwatch();
		}

		private ProcessRfmUnit ProcessUnit
		{
			get;
		}

		private Stopwatch Stopwatch
		{
			get;
		}

		private double? _limit;
		/// <summary>
		/// Minimum interval between accepted frames in milliseconds, 1000 / Limit truncated, with 0
		/// meaning no limit. For example, a Limit of 25 gives 40 and a Limit of 30 gives 33.
		/// </summary>
		private volatile Int32 _frameDelta;
		/// <summary>
		/// Timestamp of the last accepted frame; it starts at DateTime's default, so the first
		/// frame passes the interval check.
		/// </summary>
		private DateTime _last;
		/// <summary>
		/// Milliseconds by which the last accepted frame overshot the interval; this amount is
		/// subtracted from the next wait.
		/// </summary>
		private int _compensation;

		public Double? Limit
		{
			get
			{
				return _limit;
			}
			set
			{
				if (_limit != value)
				{
					_limit = value;
					if (value != null)
						_frameDelta = (Int32) (1000.0 / (Double) value);
					else
						_frameDelta = 0;
				}
			}
		}

		public bool TryPushFrame(Matrix grayscaleMatrix, ColorMatrix colorMatrix, DateTime timestamp)
		{
			var sent = false;
			// With a 40 ms interval, a frame arriving 55 ms after the last accepted one is sent
			// and leaves a compensation of 15. The next frame then needs only 25 ms; if it arrives
			// after 30 ms, the compensation becomes 5.
			var delta = _frameDelta - _compensation;
			if(delta > 0)
			{
				var elapsed = timestamp - _last;
				if(elapsed.TotalMilliseconds >= delta)
				{
					sent = SendFrameToProcessUnit(grayscaleMatrix, colorMatrix, timestamp);
					// _last moves to this frame's timestamp; rejected frames leave it unchanged,
					// so their time counts toward the next wait.
					_last += elapsed;
					_compensation = Math.Max(0, (int)(elapsed.TotalMilliseconds - delta));
				}
			}
			else
			{
				// Reached when there is no limit, or when the carried overshoot covers the whole
				// interval. The frame goes through at once and the compensation is dropped, while
				// _last keeps its old value.
				_compensation = 0;
				sent = SendFrameToProcessUnit(grayscaleMatrix, colorMatrix, timestamp);
			}
			// False can mean the unit refused the frame, even though the timing state has already
			// been updated.
			return sent;
		}

		private bool SendFrameToProcessUnit(Matrix grayscaleMatrix, ColorMatrix colorMatrix, DateTime timestamp)
		{
			// Frames are forwarded only to a unit that is working, active and not disposed;
			// otherwise the frame is dropped.
			if (ProcessUnit.IsWorking && ProcessUnit.IsActive && !ProcessUnit.IsDisposed)
			{
				ProcessUnit.ProcessVideoFrame(grayscaleMatrix, colorMatrix, timestamp);
				return true;
			}
			return false;
		}
	}
}
