// Stand-in for the Dalledor framework (outside code): video pre-processing algorithms of Dalledor.IPL.
// Each acts on a frame only when its configuration enables it (disabled by default).
using System;
using Dalledor.Imaging;
using Dalledor.Storage;
using Dalledor.Video;

namespace Dalledor.IPL
{
    /// <summary>
    /// Configuration of <see cref="LinearContrastAlgProvider"/>.
    /// </summary>
    public sealed class LinearContrastConfiguration : IVideoProcessAlgConfiguration
    {
        public bool IsEnabled { get; set; }

        public void Save(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            writer.WriteParameter("Enabled", IsEnabled);
        }

        public void Load(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            IsEnabled = reader.TryReadParameter("Enabled", IsEnabled);
        }
    }

    /// <summary>
    /// Configuration of <see cref="CorrectDistortionAlgProvider"/>.
    /// </summary>
    public sealed class CorrectDistortionConfiguration : IVideoProcessAlgConfiguration
    {
        public bool IsEnabled { get; set; }

        /// <summary>
        /// Radial coefficient k: the pixel at relative radius r is taken from radius r * (1 + k * r * r),
        /// r = 1 at the corners.
        /// </summary>
        public double Coefficient { get; set; } = 0.1;

        public void Save(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            writer.WriteParameter("Enabled", IsEnabled);
            writer.WriteParameter("Coefficient", Coefficient);
        }

        public void Load(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            IsEnabled = reader.TryReadParameter("Enabled", IsEnabled);
            Coefficient = reader.TryReadParameter("Coefficient", Coefficient);
        }
    }

    /// <summary>
    /// Stretches the frame's levels min..max to 0..255 (colour: one stretch for all three channels).
    /// </summary>
    public class LinearContrastAlgProvider : IVideoProcessAlgProvider, IVideoFrameAlgorithm
    {
        public LinearContrastAlgProvider()
        {
            Configuration = CreateDefaultConfiguration();
        }

        public string AlgorithmName => "LinearContrast";

        public IVideoProcessAlgConfiguration Configuration { get; set; }

        public IVideoProcessAlgConfiguration CreateDefaultConfiguration()
        {
            return new LinearContrastConfiguration();
        }

        void IVideoFrameAlgorithm.Process(IImageMatrix matrix)
        {
            var configuration = Configuration as LinearContrastConfiguration;
            if (configuration == null || !configuration.IsEnabled)
                return;

            var gray = matrix as Matrix;
            var color = matrix as ColorMatrix;
            int min = 255, max = 0;
            if (gray != null)
            {
                foreach (var value in gray.Data)
                {
                    min = Math.Min(min, value);
                    max = Math.Max(max, value);
                }
            }
            else
            {
                foreach (var value in color.Data)
                {
                    for (var shift = 0; shift < 24; shift += 8)
                    {
                        min = Math.Min(min, value >> shift & 0xFF);
                        max = Math.Max(max, value >> shift & 0xFF);
                    }
                }
            }

            if (max <= min)
                return;

            var table = new int[256];
            for (var level = min; level <= max; level++)
                table[level] = (level - min) * 255 / (max - min);

            if (gray != null)
            {
                for (var i = 0; i < gray.Data.Length; i++)
                    gray.Data[i] = (byte)table[gray.Data[i]];
            }
            else
            {
                for (var i = 0; i < color.Data.Length; i++)
                {
                    var value = color.Data[i];
                    color.Data[i] = table[value >> 16 & 0xFF] << 16 | table[value >> 8 & 0xFF] << 8 | table[value & 0xFF];
                }
            }
        }
    }

    /// <summary>
    /// Corrects radial lens distortion with the configured coefficient (nearest pixel; outside the frame is black).
    /// </summary>
    public class CorrectDistortionAlgProvider : IVideoProcessAlgProvider, IVideoFrameAlgorithm
    {
        public CorrectDistortionAlgProvider()
        {
            Configuration = CreateDefaultConfiguration();
        }

        public string AlgorithmName => "CorrectDistortion";

        public IVideoProcessAlgConfiguration Configuration { get; set; }

        public IVideoProcessAlgConfiguration CreateDefaultConfiguration()
        {
            return new CorrectDistortionConfiguration();
        }

        void IVideoFrameAlgorithm.Process(IImageMatrix matrix)
        {
            var configuration = Configuration as CorrectDistortionConfiguration;
            if (configuration == null || !configuration.IsEnabled)
                return;

            var gray = matrix as Matrix;
            if (gray != null)
                Remap(gray, configuration.Coefficient);
            else
                Remap((ColorMatrix)matrix, configuration.Coefficient);
        }

        private static void Remap<T>(BaseMatrix<T> matrix, double coefficient) where T : struct
        {
            var source = (T[])matrix.Data.Clone();
            double cx = (matrix.Width - 1) / 2.0, cy = (matrix.Height - 1) / 2.0;
            var corner = cx * cx + cy * cy;
            if (corner == 0)
                return;

            for (var y = 0; y < matrix.Height; y++)
            {
                for (var x = 0; x < matrix.Width; x++)
                {
                    double dx = x - cx, dy = y - cy;
                    var scale = 1 + coefficient * (dx * dx + dy * dy) / corner;
                    var sx = (int)Math.Round(cx + dx * scale);
                    var sy = (int)Math.Round(cy + dy * scale);
                    var inside = sx >= 0 && sx < matrix.Width && sy >= 0 && sy < matrix.Height;
                    matrix.Data[y * matrix.Width + x] = inside ? source[sy * matrix.Width + sx] : default(T);
                }
            }
        }
    }
}
