// Stand-in for the Dalledor framework (outside code): the frame converter of Dalledor.Video.
// Writes each source frame into the attached gray/colour matrices, runs the frame processor, raises MatrixUpdated.
using System;
using System.Collections.Generic;
using System.Drawing;
using Dalledor.Imaging;

namespace Dalledor.Video
{
    public enum FrameField
    {
        None,
        Even,
        Odd
    }

    /// <summary>
    /// The matrices a <see cref="VideoStreamConverter3"/> fills: gray only, or gray and colour.
    /// </summary>
    public enum MatrixType
    {
        IntensitySingled,
        IntensitySingledAndColor
    }

    /// <summary>
    /// Fills the attached matrices with each frame, then raises <see cref="MatrixUpdated"/>.
    /// </summary>
    public interface IImageProvider
    {
        event EventHandler<MatrixUpdatedEventArgs> MatrixUpdated;

        void AttachMatrix(IImageMatrix matrix);

        void DetachMatrix(IImageMatrix matrix);
    }

    /// <summary>
    /// Turns the frames of <see cref="Input"/> into the matrices attached to <see cref="Output"/>:
    /// gray ones always, colour ones only for <see cref="MatrixType.IntensitySingledAndColor"/>.
    /// Each matrix is locked while it is written and processed.
    /// </summary>
    public class VideoStreamConverter3
    {
        private readonly ImageProvider _output = new ImageProvider();
        private readonly object _sync = new object();
        private IVideoSource _input;

        public MatrixType PreferredMatrixType { get; set; }

        /// <summary>
        /// The source whose frames are converted; null detaches.
        /// </summary>
        public IVideoSource Input
        {
            get { return _input; }
            set
            {
                lock (_sync)
                {
                    if (_input != null)
                        _input.FrameReceived -= OnFrameReceived;
                    _input = value;
                    if (_input != null)
                        _input.FrameReceived += OnFrameReceived;
                }
            }
        }

        public IImageProvider Output => _output;

        public CompositeVideoFrameProcessor Processor { get; set; }

        private void OnFrameReceived(object sender, VideoFrameEventArgs e)
        {
            var withColor = PreferredMatrixType == MatrixType.IntensitySingledAndColor;
            var processor = Processor;
            foreach (var matrix in _output.GetMatrices())
            {
                if (!withColor && matrix is ColorMatrix)
                    continue;

                lock (matrix)
                {
                    Write(e.Frame, matrix);
                    processor?.Process(matrix);
                }
            }

            _output.Raise(e);
        }

        private static void Write(IImageMatrix frame, IImageMatrix matrix)
        {
            var rect = new Rectangle(0, 0, frame.Width, frame.Height);
            var gray = frame as Matrix;
            if (gray != null)
            {
                gray.CopyTo(matrix, rect);
                return;
            }

            (matrix as Matrix)?.Resize(rect.Width, rect.Height);
            (matrix as ColorMatrix)?.Resize(rect.Width, rect.Height);
            ((ColorMatrix)frame).CopyTo(matrix, rect, 0, 0);
        }

        private sealed class ImageProvider : IImageProvider
        {
            private readonly List<IImageMatrix> _matrices = new List<IImageMatrix>();

            public event EventHandler<MatrixUpdatedEventArgs> MatrixUpdated;

            public void AttachMatrix(IImageMatrix matrix)
            {
                Verify.Argument.IsNotNull(matrix, nameof(matrix));
                lock (_matrices)
                {
                    if (!_matrices.Contains(matrix))
                        _matrices.Add(matrix);
                }
            }

            public void DetachMatrix(IImageMatrix matrix)
            {
                lock (_matrices)
                    _matrices.Remove(matrix);
            }

            public IImageMatrix[] GetMatrices()
            {
                lock (_matrices)
                    return _matrices.ToArray();
            }

            public void Raise(MatrixUpdatedEventArgs e)
            {
                MatrixUpdated?.Invoke(this, e);
            }
        }
    }
}
