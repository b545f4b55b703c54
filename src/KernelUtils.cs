using System.Drawing;
using System.Drawing.Imaging;
using System;
using System.Globalization;
using Dalledor.Diagnostics.Logs;
using Dalledor.Video;
using Dalledor.Verify;
using Dalledor.Imaging;

namespace Recar2
{
	internal static class Utils
	{
		#region Константы и поля

		// Кисть для рисования фона под метаданными.
		private static readonly Brush BackgroundBrush = new SolidBrush(Color.FromArgb(110, Color.LightGray));

		// Кисть для рисования текста метаданных.
		private static readonly Brush TextBrush = new SolidBrush(Color.FromArgb(140, Color.Black));

		// Шрифт для метаданных.
		private static readonly Font DefFont = new Font("Arial", 15f, FontStyle.Bold, GraphicsUnit.Pixel);

		// Шрифт для метаданных большого размера.
		private static readonly Font DefFontBig = new Font("Arial", 40f, FontStyle.Bold, GraphicsUnit.Pixel);

		// Объект блокировки для графического контекста и кистей при рисовании метаданных.
		private static readonly object LockerAddMetaDataToImage = new object();

		#endregion Константы и поля

		public static string GetLogNameForChannel(int channelId)
		{
			// Invariant culture keeps log names independent of locale, e.g. channel 3 gives
			// "channel3".
			return string.Format(CultureInfo.InvariantCulture, "channel{0}", channelId);
		}

		public static ILog GetLogForChannel(int channelId)
		{
			return LogManager.GetLog(GetLogNameForChannel(channelId));
		}

		/// <summary>
		/// Disable or enable video recording.
		/// </summary>
		public static bool VideoRecordPrior { get; set; }

		public static bool ShowDateWithCam { get; set; }

		#region Методы масштабирования

		public static double GetSimSizeOnImage(int imgWidth)
		{
			if (imgWidth >= 1000)
			{
				return 20;
			}

			return 7.9;
		}

		public static int GetHeight(int imgWidth)
		{
			if (imgWidth >= 1000)
			{
				return 50;
			}

			return 20;
		}

		public static void AddMetaDataToImage(Bitmap im, string data, int imgWidthReal)
		{
			if ((im.PixelFormat != PixelFormat.Format24bppRgb) && (im.PixelFormat != PixelFormat.Format32bppArgb))
			{
				throw new ArgumentException("Формат изображения должен быть Format24bppRgb или Format32bppArgb.", "im");
			}

			// The brushes and fonts are shared static objects, so drawing is serialized across
			// threads.
			lock (LockerAddMetaDataToImage)
			{
				Font font = DefFont;

				if (imgWidthReal > 1000)
				{
					font = DefFontBig;
				}

				// The whole bitmap is shaded, then the text is drawn from its top-left corner.
				using (Graphics graphics = Graphics.FromImage(im))
				{
					// закрашиваем фон
					graphics.FillRectangle(BackgroundBrush, 0, 0, im.Width, im.Height);

					//рисуем текст
					graphics.DrawString(data, font, TextBrush, 0, 0);
				}
			}
		}

		/// <summary>
		/// Resizes any instance of <see cref="BaseMatrix&lt;T&gt;"/>
		/// to the matrix with the dimmensions equal to "no interlace mode" and
		/// scales up the video signal read from "even" field to the half.
		/// Requires <paramref name="matrix"/> and <paramref name="resizeMatrix"/> to be interchangeable instances
		/// of <see cref="BaseMatrix{T}"/>, i.e. to have the same pixel formats.
		/// </summary>
		/// <typeparam name="T">The type of matrix i.e. color.</typeparam>
		/// <param name="matrix">The old matrix.</param>
		/// <param name="resizeMatrix">The new matrix being resized.</param>
		/// <param name="keepAspectRatio">Keep the aspect ratio while resizing the matrix.</param>
		/// <param name="displayedField">The field to read pixels from.</param>
		/// <exception cref="System.ArgumentNullException">
		/// <paramref name="matrix"/> or the <paramref name="resizeMatrix"/> is a null reference.
		/// </exception>
		public static void DownsampleMatrix<T>(BaseMatrix<T> matrix, BaseMatrix<T> resizeMatrix,
			bool keepAspectRatio = true, FrameField displayedField = FrameField.Even) where T : struct
		{
			// Проверяем аргументы.
			Argument.IsNotNull(matrix, nameof(matrix));
			Argument.IsNotNull(resizeMatrix, nameof(resizeMatrix));

			// инициализация начального значения индекса для оригинальной матрицы
			int matrixIndex = 0;
			// Zero for even widths and one for odd widths, where W/2 samples step over only W-1
			// source pixels.
			int matrixWidthMod = matrix.Width%2;

			int resizeWidth = keepAspectRatio ? (matrix.Width/2) : matrix.Width;
			int resizeHeight = matrix.Height/2;

			if (displayedField == FrameField.Even)
			{
				// The even field starts at the second source row. The odd field starts at row
				// zero.
				matrixIndex += matrix.Width;
			}
			else if (displayedField == FrameField.Odd)
			{
				if (matrix.Height%2 != 0)
				{
					// An odd height gives the odd field one extra row, e.g. 5 rows give rows 0, 2
					// and 4.
					resizeHeight++;
				}
			}
			else
			{
				// Any other field value empties the target to 0x0 and copies nothing.
				resizeWidth = 0;
				resizeHeight = 0;
			}

			// The target is resized only when its size differs, so a matching buffer is reused.
			if ((resizeMatrix.Width != resizeWidth) || (resizeMatrix.Height != resizeHeight))
			{
				// изменяем размеры вне цикла
				resizeMatrix.Resize(resizeWidth, resizeHeight);
			}

			if (displayedField != FrameField.None)
			{
				// перебираем привязанные к матрицам массивы данных
				var matrixData = matrix.Data;
				var resizeData = resizeMatrix.Data;

				// инициализация стартового и финального значения для сдвига
				int resizeIndex = 0;
				int resizeIndexFin = resizeIndex + (resizeWidth*resizeHeight);

				if (keepAspectRatio)
				{
					while (resizeIndex != resizeIndexFin)
					{
						// цикл движения по длине строки на сдвиг
						int resizeRowEnd = (resizeIndex + resizeWidth);

						while (resizeIndex != resizeRowEnd)
						{
							// присваиваем индексу сказанного выше данные из пиксела матрицы оригинала
							resizeData[resizeIndex++] = matrixData[matrixIndex];

							// увеличиваем позицию считываемых данных, учитывая чередование полей Even и Odd
							matrixIndex += 2;
						}

						// Skips the row of the other field. The width remainder covers the last
						// pixel the pair steps miss on odd widths, e.g. width 5 reads 2 pixels
						// (index +4), then adds 6 and lands two rows on.
						matrixIndex += (matrix.Width + matrixWidthMod);
					}
				}
				else
				{
					while (resizeIndex != resizeIndexFin)
					{
						// цикл движения по длине строки на сдвиг
						int resizeRowEnd = (resizeIndex + resizeWidth);

						while (resizeIndex != resizeRowEnd)
						{
							// присваиваем индексу сказанного выше данные из пиксела матрицы оригинала
							resizeData[resizeIndex++] = matrixData[matrixIndex++];
						}

						// At full width, one whole row is copied, then the row of the other field
						// is skipped.
						matrixIndex += matrix.Width;
					}
				}
			}
		}

		#endregion Методы масштабирования
	}
}
