// Stand-in for the Recar2 recognition engine (outside code): frames, their pooled copies, and the matrix preparation
// that cuts the process area out of a frame (as ProcessRfmUnit.MakeMatrixOfCutArea does).
using System;
using System.Collections.Generic;
using System.Drawing;
using Dalledor.Imaging;
using Dalledor.Storage;
using Dalledor.Verify;

namespace Recar2.Algorithms
{
    /// <summary>
    /// Frame handed to the decision algorithm.
    /// </summary>
    public interface IFrameInfo
    {
    }

    /// <summary>
    /// One video frame: gray and optional colour matrix, time stamp, recognised variants and a host payload.
    /// </summary>
    public class FrameInfo : IFrameInfo
    {
        public FrameInfo()
        {
            Variants = SRVariant.NoVariants;
        }

        public FrameInfo(Matrix grayMatrix, ColorMatrix colorMatrix, DateTime timeStamp, SRVariant[] variants, object misc)
        {
            GrayMatrix = grayMatrix;
            ColorMatrix = colorMatrix;
            TimeStamp = timeStamp;
            Variants = variants ?? SRVariant.NoVariants;
            Misc = misc;
        }

        public Matrix GrayMatrix { get; private set; }

        public ColorMatrix ColorMatrix { get; private set; }

        public DateTime TimeStamp { get; private set; }

        public object Misc { get; private set; }

        // The variants recognised in the frame.
        public SRVariant[] Variants { get; private set; }

        /// <summary>
        /// Copies the given matrices into this frame's own ones; the frame has no variants.
        /// </summary>
        public void SetData(Matrix grayMatrix, ColorMatrix colorMatrix, DateTime timeStamp, object misc)
        {
            GrayMatrix = Copy(grayMatrix, GrayMatrix);
            ColorMatrix = Copy(colorMatrix, ColorMatrix);
            TimeStamp = timeStamp;
            Misc = misc;
            Variants = SRVariant.NoVariants;
        }

        /// <summary>
        /// Copies this frame into the destination; a deep copy copies the matrices into the destination's own ones.
        /// </summary>
        public void CopyTo(FrameInfo destination, bool deepCopy)
        {
            Argument.IsNotNull(destination, nameof(destination));

            destination.GrayMatrix = deepCopy ? Copy(GrayMatrix, destination.GrayMatrix) : GrayMatrix;
            destination.ColorMatrix = deepCopy ? Copy(ColorMatrix, destination.ColorMatrix) : ColorMatrix;
            destination.TimeStamp = TimeStamp;
            destination.Misc = Misc;
            destination.Variants = Variants;
        }

        private static Matrix Copy(Matrix source, Matrix destination)
        {
            if (source == null)
                return null;

            destination = destination ?? new Matrix();
            source.CopyTo(destination);
            return destination;
        }

        private static ColorMatrix Copy(ColorMatrix source, ColorMatrix destination)
        {
            if (source == null)
                return null;

            destination = destination ?? new ColorMatrix();
            destination.Resize(source.Width, source.Height);
            source.CopyTo(destination, new Rectangle(0, 0, source.Width, source.Height), 0, 0);
            return destination;
        }
    }

    /// <summary>
    /// Processed area margins: values up to 1 are fractions of the width / height, larger values pixels.
    /// </summary>
    public class Cropping
    {
        public Cropping(double left, double top, double right, double bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public static Cropping Zero { get; } = new Cropping(0, 0, 0, 0);

        public double Left { get; }

        public double Top { get; }

        public double Right { get; }

        public double Bottom { get; }
    }

    /// <summary>
    /// Configuration of the matrix preparation: the process area (saved and loaded), plate size zones and the
    /// multi-matrix switch (fixed).
    /// </summary>
    public class ConvenientMatrixPreparationConfiguration
    {
        public ConvenientMatrixPreparationConfiguration()
        {
            SetDefaults();
        }

        public Cropping ProcessArea { get; set; }

        /// <summary>Minimum plate size as fractions of the image.</summary>
        public RectangleF RealZone1 { get; } = new RectangleF(0, 0, 0.05f, 0.02f);

        /// <summary>Maximum plate size as fractions of the image.</summary>
        public RectangleF RealZone2 { get; } = new RectangleF(0, 0, 0.5f, 0.2f);

        public bool IsProcessAllMatrixes => false;

        public void SetDefaults()
        {
            ProcessArea = Cropping.Zero;
        }

        public void Save(IObjectStorageWriter writer)
        {
            Argument.IsNotNull(writer, nameof(writer));

            var area = ProcessArea ?? Cropping.Zero;
            var child = writer.BeginChildObject("ProcessArea");
            child.WriteAttribute("Left", area.Left);
            child.WriteAttribute("Top", area.Top);
            child.WriteAttribute("Right", area.Right);
            child.WriteAttribute("Bottom", area.Bottom);
            writer.EndChildObject(child);
        }

        public void Load(IObjectStorageReader reader)
        {
            Argument.IsNotNull(reader, nameof(reader));

            SetDefaults();
            var area = reader.TryGetChildStorage("ProcessArea");
            if (area != null)
            {
                ProcessArea = new Cropping(area.TryReadAttribute("Left", 0d), area.TryReadAttribute("Top", 0d),
                    area.TryReadAttribute("Right", 0d), area.TryReadAttribute("Bottom", 0d));
            }
        }
    }

    /// <summary>
    /// A prepared view of a frame and the way back to the frame's coordinates.
    /// </summary>
    public class ConvenientMatrixConverter
    {
        private readonly Matrix _matrix;
        private readonly Point _offset;

        internal ConvenientMatrixConverter(Matrix matrix, Point offset)
        {
            _matrix = matrix;
            _offset = offset;
        }

        public Matrix GetMatrix()
        {
            return _matrix;
        }

        public Rectangle ConvertToOriginal(Rectangle rect)
        {
            rect.Offset(_offset);
            return rect;
        }
    }

    /// <summary>
    /// Prepares frames: cuts the configured process area (zero = the whole frame, which is then used as it is).
    /// </summary>
    public class ConvenientMatrixPreparation
    {
        public ConvenientMatrixPreparationConfiguration Configuration { get; set; } = new ConvenientMatrixPreparationConfiguration();

        public ConvenientMatrixConverter GetClipConverter(Matrix matrix)
        {
            Argument.IsNotNull(matrix, nameof(matrix));

            var area = Configuration?.ProcessArea ?? Cropping.Zero;
            var left = area.Left <= 1 ? (int)(area.Left * matrix.Width) : (int)area.Left;
            var top = area.Top <= 1 ? (int)(area.Top * matrix.Height) : (int)area.Top;
            var right = area.Right <= 1 ? (int)(area.Right * matrix.Width) : (int)area.Right;
            var bottom = area.Bottom <= 1 ? (int)(area.Bottom * matrix.Height) : (int)area.Bottom;
            var zone = Rectangle.Intersect(Rectangle.FromLTRB(left, top, matrix.Width - right, matrix.Height - bottom),
                new Rectangle(0, 0, matrix.Width, matrix.Height));
            if (zone.Width <= 0 || zone.Height <= 0 || zone.Size == new Size(matrix.Width, matrix.Height))
                return new ConvenientMatrixConverter(matrix, Point.Empty);

            var cut = new Matrix();
            matrix.CopyTo(cut, zone);
            return new ConvenientMatrixConverter(cut, zone.Location);
        }

        public IEnumerable<ConvenientMatrixConverter> GetConverters(Matrix matrix)
        {
            return new[] { GetClipConverter(matrix) };
        }
    }

    /// <summary>
    /// Owns a matrix preparation; <see cref="Configuration"/> is the algorithm's current configuration.
    /// </summary>
    public class ConvenientMatrixPreparationProvider
    {
        public ConvenientMatrixPreparation Algorithm { get; } = new ConvenientMatrixPreparation();

        public ConvenientMatrixPreparationConfiguration Configuration => Algorithm.Configuration;
    }
}

namespace Recar2.Algorithms.MemoryManagement
{
    /// <summary>
    /// Pool of reusable objects held by weak references: a returned object is reused while it is still alive.
    /// </summary>
    public class WeakReferencedObjectsPool<T> where T : class
    {
        private readonly Func<T> _factory;
        private readonly Stack<WeakReference<T>> _items = new Stack<WeakReference<T>>();

        public WeakReferencedObjectsPool(Func<T> factory)
        {
            Argument.IsNotNull(factory, nameof(factory));
            _factory = factory;
        }

        internal T Take()
        {
            lock (_items)
            {
                while (_items.Count > 0)
                {
                    T item;
                    if (_items.Pop().TryGetTarget(out item))
                        return item;
                }
            }

            return _factory();
        }

        internal void Return(T item)
        {
            lock (_items)
            {
                _items.Push(new WeakReference<T>(item));
            }
        }
    }

    /// <summary>
    /// Frame copies kept by the decision algorithm, taken from a pool.
    /// </summary>
    public class FramesDictionary
    {
        private readonly WeakReferencedObjectsPool<IFrameInfo> _pool;

        public FramesDictionary(WeakReferencedObjectsPool<IFrameInfo> pool)
        {
            Argument.IsNotNull(pool, nameof(pool));
            _pool = pool;
        }

        // A deep copy taken from the pool; the decision algorithm keeps its track in such copies.
        internal FrameInfo Copy(FrameInfo frame)
        {
            var copy = (FrameInfo)_pool.Take();
            frame.CopyTo(copy, true);
            return copy;
        }

        // Frames of a dropped track go back to the pool; frames of a decision belong to the decision.
        internal void Release(IEnumerable<FrameInfo> frames)
        {
            foreach (var frame in frames)
                _pool.Return(frame);
        }
    }
}
