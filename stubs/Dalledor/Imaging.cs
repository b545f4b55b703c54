// SKELETON (to be replaced): Dalledor.Imaging.
using System;
using System.Drawing;

namespace Dalledor.Imaging
{
    public interface IImageMatrix
    {
        int Width { get; }
        int Height { get; }
    }

    public abstract class BaseMatrix<T> where T : struct
    {
        public int Width { get; private set; }
        public int Height { get; private set; }
        public T[] Data { get; private set; } = new T[0];
        public void Resize(int width, int height) => throw new NotImplementedException();
    }

    public class Matrix : BaseMatrix<byte>, IImageMatrix
    {
        public void Fill(byte value) => throw new NotImplementedException();
        public void CopyTo(IImageMatrix destination) => throw new NotImplementedException();
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect) => throw new NotImplementedException();
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect, int x, int y) => throw new NotImplementedException();
    }

    public class ColorMatrix : BaseMatrix<int>, IImageMatrix
    {
        public ColorMatrix Clone() => throw new NotImplementedException();
        public bool FillBitmap(Bitmap bitmap, Rectangle sourceRect) => throw new NotImplementedException();
        public Bitmap CreateBitmap(Rectangle sourceRect) => throw new NotImplementedException();
        public void Load(Bitmap bitmap) => throw new NotImplementedException();
        public void CopyTo(IImageMatrix destination, Rectangle sourceRect, int x, int y) => throw new NotImplementedException();
    }

    public static class ColorSpaceConverter
    {
        public static void Convert(Matrix source, ColorMatrix destination) => throw new NotImplementedException();
    }
}
