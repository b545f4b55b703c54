// Stand-in for the Dalledor framework (outside code): image matrices of Dalledor.Imaging.
// Matrix holds gray bytes, ColorMatrix packed 0xRRGGBB ints; copies convert between them.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Dalledor.Imaging
{
    public interface IImageMatrix
    {
        int Width { get; }

        int Height { get; }
    }

    /// <summary>
    /// Pixel matrix: row-major <see cref="Data"/>, index = y * Width + x.
    /// </summary>
    public abstract class BaseMatrix<T> where T : struct
    {
        public int Width { get; private set; }

        public int Height { get; private set; }

        public T[] Data { get; private set; } = new T[0];

        public void Resize(int width, int height)
        {
            Verify.Argument.IsNotNegative(width, nameof(width));
            Verify.Argument.IsNotNegative(height, nameof(height));
            if (width * height != Data.Length)
                Data = new T[width * height];
            Width = width;
            Height = height;
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} {1}x{2}", GetType().Name, Width, Height);
        }

        /// <summary>
        /// Copies the source rectangle of this matrix to (x, y) of the destination, clipped to both.
        /// </summary>
        protected static void CopyRect<TDest>(BaseMatrix<T> source, BaseMatrix<TDest> destination, Rectangle sourceRect,
            int x, int y, Func<T, TDest> convert) where TDest : struct
        {
            var rect = Rectangle.Intersect(sourceRect, new Rectangle(0, 0, source.Width, source.Height));
            x += rect.X - sourceRect.X;
            y += rect.Y - sourceRect.Y;
            var left = Math.Max(0, -x);
            var top = Math.Max(0, -y);
            var width = Math.Min(rect.Width, destination.Width - x);
            var height = Math.Min(rect.Height, destination.Height - y);
            for (var row = top; row < height; row++)
            {
                var from = (rect.Y + row) * source.Width + rect.X;
                var to = (y + row) * destination.Width + x;
                for (var column = left; column < width; column++)
                    destination.Data[to + column] = convert(source.Data[from + column]);
            }
        }
    }

    /// <summary>
    /// 8-bit gray image.
    /// </summary>
    public class Matrix : BaseMatrix<byte>, IImageMatrix
    {
        public void Fill(byte value)
        {
            for (var i = 0; i < Data.Length; i++)
                Data[i] = value;
        }

        /// <summary>
        /// Copies the whole image; the destination is resized to it.
        /// </summary>
        public void CopyTo(IImageMatrix destination)
        {
            CopyTo(destination, new Rectangle(0, 0, Width, Height));
        }

        /// <summary>
        /// Copies a rectangle; the destination is resized to the rectangle.
        /// </summary>
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect)
        {
            Verify.Argument.IsNotNull(destination, nameof(destination));
            var gray = destination as Matrix;
            if (gray != null)
                gray.Resize(sourceRect.Width, sourceRect.Height);
            else
                ((ColorMatrix)destination).Resize(sourceRect.Width, sourceRect.Height);
            CopyTo(destination, sourceRect, 0, 0);
        }

        /// <summary>
        /// Pastes a rectangle at (x, y) of the destination, clipped to it.
        /// </summary>
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect, int x, int y)
        {
            Verify.Argument.IsNotNull(destination, nameof(destination));
            var gray = destination as Matrix;
            if (gray != null)
                CopyRect(this, gray, sourceRect, x, y, v => v);
            else
                CopyRect(this, (ColorMatrix)destination, sourceRect, x, y, v => v << 16 | v << 8 | v);
        }
    }

    /// <summary>
    /// Colour image, one packed 0xRRGGBB value a pixel.
    /// </summary>
    public class ColorMatrix : BaseMatrix<int>, IImageMatrix
    {
        public static byte Luminance(int rgb)
        {
            return (byte)(((rgb >> 16 & 0xFF) * 299 + (rgb >> 8 & 0xFF) * 587 + (rgb & 0xFF) * 114) / 1000);
        }

        public ColorMatrix Clone()
        {
            var clone = new ColorMatrix();
            clone.Resize(Width, Height);
            Array.Copy(Data, clone.Data, Data.Length);
            return clone;
        }

        /// <summary>
        /// Pastes a rectangle at (x, y) of the destination (colour, or gray by luminance), clipped to it.
        /// </summary>
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect, int x, int y)
        {
            Verify.Argument.IsNotNull(destination, nameof(destination));
            var color = destination as ColorMatrix;
            if (color != null)
                CopyRect(this, color, sourceRect, x, y, v => v);
            else
                CopyRect(this, (Matrix)destination, sourceRect, x, y, Luminance);
        }

        /// <summary>
        /// Loads the pixels of the bitmap; the matrix is resized to it.
        /// </summary>
        public void Load(Bitmap bitmap)
        {
            Verify.Argument.IsNotNull(bitmap, nameof(bitmap));
            Resize(bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var row = 0; row < Height; row++)
                    Marshal.Copy(data.Scan0 + row * data.Stride, Data, row * Width, Width);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            for (var i = 0; i < Data.Length; i++)
                Data[i] &= 0xFFFFFF;
        }

        /// <summary>
        /// Copies the rectangle into a bitmap of its size; false when the bitmap's size or format does not fit.
        /// </summary>
        public bool FillBitmap(Bitmap bitmap, Rectangle sourceRect)
        {
            Verify.Argument.IsNotNull(bitmap, nameof(bitmap));
            if (bitmap.Width != sourceRect.Width || bitmap.Height != sourceRect.Height ||
                (bitmap.PixelFormat != PixelFormat.Format32bppArgb && bitmap.PixelFormat != PixelFormat.Format24bppRgb))
                return false;

            var pixels = new ColorMatrix();
            pixels.Resize(sourceRect.Width, sourceRect.Height);
            CopyTo(pixels, sourceRect, 0, 0);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (var i = 0; i < pixels.Data.Length; i++)
                    pixels.Data[i] |= unchecked((int)0xFF000000);
                for (var row = 0; row < pixels.Height; row++)
                    Marshal.Copy(pixels.Data, row * pixels.Width, data.Scan0 + row * data.Stride, pixels.Width);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }

            return true;
        }

        public Bitmap CreateBitmap(Rectangle sourceRect)
        {
            var bitmap = new Bitmap(sourceRect.Width, sourceRect.Height, PixelFormat.Format32bppArgb);
            FillBitmap(bitmap, sourceRect);
            return bitmap;
        }
    }

    public static class ColorSpaceConverter
    {
        public static void Convert(Matrix source, ColorMatrix destination)
        {
            Verify.Argument.IsNotNull(source, nameof(source));
            source.CopyTo(destination);
        }
    }
}
