/*
 * Event data for a channel frame update that carries any mix of image matrices, with typed lookups
 * that return the first matrix of the requested type.
 */
using System;
using Dalledor;
using Dalledor.Imaging;
using Dalledor.Video;
using System.Collections.Generic;

namespace Recar2
{
	public class ChannelMatrixUpdatedEventArgs : MatrixUpdatedEventArgs
	{
		/// <summary>
		/// Packs only the non-null matrices, color first; when both are null the result is an empty
		/// array.
		/// </summary>
		private static IImageMatrix[] WrapMatrices(ColorMatrix colorMatrix, Matrix matrix)
		{
			if (colorMatrix != null)
			{
				if(matrix != null)
				{
					return new IImageMatrix[]
					{
						colorMatrix,
						matrix
					};
				}
				else
				{
					return new IImageMatrix[] { colorMatrix };
				}
			}
			else
			{
				if(matrix != null)
				{
					return new IImageMatrix[] { matrix };
				}
				else
				{
					return new IImageMatrix[0];
				}
			}
		}

		/// <summary>
		/// The matrices array must not be null; the channel is not checked.
		/// </summary>
		public ChannelMatrixUpdatedEventArgs(DateTime timeStamp, VideoChannel videoChannel, params IImageMatrix[] matrices)
			: base(timeStamp)
		{
			Dalledor.Verify.Argument.IsNotNull(matrices, "matrices");
			VideoChannel = videoChannel;
			Matrices = matrices;
		}

		public ChannelMatrixUpdatedEventArgs(DateTime timeStamp, VideoChannel videoChannel, ColorMatrix colorMatrix, Matrix matrix)
			:this(timeStamp, videoChannel, WrapMatrices(colorMatrix, matrix))
		{
		}

		public VideoChannel VideoChannel
		{
			get;
		}
		public IReadOnlyList<IImageMatrix> Matrices
		{
			get;
		}
		public ColorMatrix ColorMatrix
		{
			get
			{
				return GetMatrix<ColorMatrix>();
			}
		}
		public Matrix Matrix
		{
			get
			{
				return GetMatrix<Matrix>();
			}
		}
		/// <summary>
		/// Scans the list in order and returns the first element castable to T, or null when there
		/// is none.
		/// </summary>
		public T GetMatrix<T>() where T : class, IImageMatrix
		{
			for(int i = 0; i < Matrices.Count; ++i)
			{
				var m = Matrices[i] as T;
				if (m != null)
				{
					return m;
				}
			}
			return null;
		}
	}
}
