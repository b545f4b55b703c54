/*
 * Plays looping image files through a kernel to check the frame path. Frames raised by
 * MatrixUpdated and the colour snapshot must match the source image. A registered feature must be
 * started, fed and stopped, and a source swapped while a channel runs must show its new size.
 * ProcessingFpsLimit must thin the frames that reach the process unit.
 */
using System.Linq;
using System.Threading;
using Dalledor.Imaging;
using Dalledor.Setup;
using Dalledor.Video;
using Xunit;

namespace Recar2.Tests
{
    public class VideoFramesTests
    {
        [Fact]
        public void VideoChannelRaisesTheSourceFramesAndFeedsFeatures()
        {
            var image = TestKernel.Gray(80, 60, (x, y) => (byte)(x * 3 + y));
            var folder = TestKernel.WriteImages(new[] { image });
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                TestKernel.PlayImages(channel, folder, 40, true);
                channel.ProcessUnitConfiguration.IsColorImageEnabled.Value = true;
                var feature = new CountingFeature();
                kernel.RegisterFeature(feature);
                byte[] raised = null;
                kernel.MatrixUpdated += (s, e) =>
                {
                    // Only this channel's frames at the source size end the wait.
                    if (e.VideoChannel == channel && e.Matrix.Width == 80 && e.Matrix.Height == 60)
                        raised = e.Matrix.Data.ToArray();
                };

                kernel.Initialize();
                kernel.Start();
                // More than two pushes shows the feature is fed repeatedly, not just once.
                TestKernel.WaitFor(() => raised != null && feature.Pushed > 2);
                var snapshot = (ColorMatrix)channel.GetCurrentMatrixSnapshot();
                kernel.Stop();

                Assert.Equal(image.Data, raised);
                // With colour enabled the snapshot is a ColorMatrix; mapping each pixel through
                // Luminance must give back the gray source bytes.
                Assert.Equal(image.Data, snapshot.Data.Select(ColorMatrix.Luminance));
                Assert.Equal("Start Stop", feature.Calls);

                var resized = false;
                channel.MatrixUpdated += (s, e) => resized |= e.Matrix.Width == 48;
                // The channel now runs on its own after the kernel stopped; a frame 48 pixels wide
                // proves the replacement source is in use.
                channel.Start();
                channel.SetVideoSource(channel.VideoSourceInfo, new ImageFilesVideoSource
                    { Folder = TestKernel.WriteImages(new[] { TestKernel.Gray(48, 36, (x, y) => 7) }), Fps = 40, Loop = true });
                TestKernel.WaitFor(() => resized);
                channel.Stop();
            }
        }

        [Fact]
        public void ProcessingFpsLimitThinsTheFramesHandedToRecognition()
        {
            var folder = TestKernel.WriteImages(new[] { TestKernel.Gray(40, 30, (x, y) => 90) });
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                TestKernel.PlayImages(channel, folder, 40, true);
                // The source plays at 40 fps and processing is capped at 8, so roughly one frame
                // in five should reach recognition.
                channel.ProcessingFpsLimit = 8;
                var frames = 0;
                kernel.MatrixUpdated += (s, e) => Interlocked.Increment(ref frames);

                kernel.Initialize();
                kernel.Start();
                TestKernel.WaitFor(() => frames >= 40);
                var processed = channel.ProcessUnit.PerformanceData.TotalFrameCount;
                kernel.Stop();

                // The bound is loose: at least one processed frame, and no more than half of the
                // frames raised.
                Assert.InRange((double)processed, 1, frames / 2.0);
            }
        }

        /// <summary>
        /// Logs Start and Stop in call order. Pushed is incremented atomically because the test
        /// thread reads it while frames are still arriving.
        /// </summary>
        private sealed class CountingFeature : IKernelFeature
        {
            public string Calls = "";
            public int Pushed;

            public void Start() => Calls += "Start ";

            public void Stop() => Calls += "Stop";

            public void PushMatrix(ChannelMatrixUpdatedEventArgs args) => Interlocked.Increment(ref Pushed);

            public ISetupControl CreateSetup() => null;
        }
    }
}
