/*
 * Shared helpers for the tests. Create builds a kernel on the test protection service, with
 * logging only when a folder is given. Gray and WriteImages turn pixel functions into numbered PNG
 * folders that PlayImages or a loaded configuration hand to the image-files source. WaitFor polls
 * for asynchronous effects, and SaveConfiguration and LoadConfiguration move kernel settings
 * through XML in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Dalledor.Imaging;
using Dalledor.Storage;
using Dalledor.Storage.Xml;
using Dalledor.Video;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    /// <summary>
    /// Builds kernels as a host does, behind the test's own protection service, and feeds them generated images.
    /// </summary>
    internal static class TestKernel
    {
        public static Kernel Create(TestProtectionService protection, string logDirectory = null)
        {
            // A null folder turns the integrated log subsystem off, so tests that read log files
            // must pass one.
            return new Kernel(new KernelInitializationParameters
            {
                ProgramKind = ProgramKind.SDK,
                ProtectionService = protection,
                UseIntegratedLogSubsystem = logDirectory != null,
                LogDirectory = logDirectory,
                LogSystemInfo = false
            });
        }

        /// <summary>
        /// Puts the image-files source (the stand-in for a camera) on the channel.
        /// </summary>
        public static ImageFilesVideoSource PlayImages(VideoChannel channel, string folder, double fps, bool loop)
        {
            channel.SetVideoSource(channel.Kernel.VideoManager.GetVideoSourceProvider(nameof(ImageFilesVideoSourceProvider)));
            // The cast assumes the provider created an ImageFilesVideoSource and throws otherwise.
            var source = (ImageFilesVideoSource)channel.VideoSource;
            source.Folder = folder;
            source.Fps = fps;
            source.Loop = loop;
            return source;
        }

        public static Matrix Gray(int width, int height, Func<int, int, byte> pixel)
        {
            var matrix = new Matrix();
            matrix.Resize(width, height);
            // Row-major: pixel (x, y) sits at y * width + x, so (3, 2) in a 40-wide image is at
            // index 83.
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    matrix.Data[y * width + x] = pixel(x, y);
            return matrix;
        }

        /// <summary>
        /// Writes the frames as numbered PNG files into a new folder.
        /// </summary>
        public static string WriteImages(IEnumerable<Matrix> frames)
        {
            // Each gray frame is copied into a colour matrix so the other overload can save it as
            // a bitmap.
            return WriteImages(frames.Select(frame =>
            {
                var color = new ColorMatrix();
                frame.CopyTo(color);
                return color;
            }));
        }

        public static string WriteImages(IEnumerable<ColorMatrix> frames)
        {
            var folder = TestFolder.Create();
            var index = 0;
            foreach (var color in frames)
            {
                // Four-digit numbering, as in frame0007.png, keeps the name order equal to the
                // frame order.
                using (var bitmap = color.CreateBitmap(new Rectangle(0, 0, color.Width, color.Height)))
                    bitmap.Save(Path.Combine(folder, $"frame{index++:D4}.png"), ImageFormat.Png);
            }
            return folder;
        }

        public static void WaitFor(Func<bool> condition, int seconds = 10)
        {
            var watch = Stopwatch.StartNew();
            while (!condition() && watch.Elapsed < TimeSpan.FromSeconds(seconds))
                Thread.Sleep(20);
            // Checked once more after the loop, so a condition met right at the deadline still
            // passes; otherwise the test fails with Timed out.
            Assert.True(condition(), "Timed out.");
        }

        public static string SaveConfiguration(Kernel kernel)
        {
            using (var stream = new MemoryStream())
            {
                XmlDataFormat.SerializeTo(stream, XmlWriterContext.Default, kernel.SaveConfiguration);
                // The serialised bytes are decoded as UTF-8, the same encoding LoadConfiguration
                // uses.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public static void LoadConfiguration(Kernel kernel, string xml)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
                XmlDataFormat.DeserializeFrom(stream, XmlReaderContext.Default, kernel.LoadConfiguration);
        }
    }
}
