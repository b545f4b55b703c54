/*
 * Checks the kernel's lifecycle from outside: how many channels the test protection service's
 * licence allows, the required Initialize, Start, Stop and Dispose order with the events it raises
 * and the work report it writes, and frame delivery pausing while the dongle is pulled. Kernels
 * come from KernelInitializationParameters or TestKernel.Create, and frames come from PNG folders
 * played through the image-files source.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    public class KernelLifecycleTests
    {
        [Fact]
        public void ChannelsFollowTheLicence()
        {
            var protection = new TestProtectionService { FpsLimit = 12.5 };
            // Only one video-process channel is licensed, so just one of the three requested
            // should be built; the expected list also holds a single view and a single image
            // channel, fewer than the two requested of each.
            protection.MaxCounts[ChannelIntend.VideoProcess] = 1;
            var parameters = new KernelInitializationParameters
            {
                ProtectionService = protection,
                UseIntegratedLogSubsystem = false,
                VideoProcessChannelCount = 3,
                VideoOnlyViewChannelCount = 2,
                ImageProcessChannelCount = 2
            };

            using (var kernel = new Kernel(parameters))
            {
                Assert.Equal(new[] { ChannelIntend.VideoProcess, ChannelIntend.VideoView, ChannelIntend.ImageProcess },
                    kernel.VideoChannels.Select(c => c.Intended).ToArray());
                var video = kernel.VideoChannels[0];
                Assert.Equal(12.5, video.MaxProcessingFpsLimit);
                // The limit of 12.5 from the protection service becomes the channel's ceiling, so
                // 20 must be refused.
                Assert.Throws<ArgumentOutOfRangeException>(() => video.ProcessingFpsLimit = 20);
            }
        }

        [Fact]
        public void LifecycleRaisesItsEventsAndReportsWork()
        {
            var logs = TestFolder.Create();
            // Passing a log folder turns on the integrated log subsystem, which writes the report
            // file read below; there is no using block because Dispose is part of the checked
            // sequence.
            var kernel = TestKernel.Create(new TestProtectionService(), logs);
            var events = "";
            kernel.Stopping += (s, e) => events += "Stopping ";
            kernel.Disposing += (s, e) => events += "Disposing ";
            kernel.Disposed += (s, e) => events += "Disposed";

            Assert.Throws<InvalidOperationException>(() => kernel.Start());
            kernel.Initialize();
            kernel.Start();
            Assert.True(kernel.IsWorking);
            kernel.Stop();
            Assert.False(kernel.IsWorking);
            kernel.Dispose();

            // Stopping shows up twice: once for the explicit Stop and once more inside Dispose,
            // between Disposing and Disposed.
            Assert.Equal("Stopping Disposing Stopping Disposed", events);
            var report = File.ReadAllText(Path.Combine(logs, "Recar2.Kernel.report.log"));
            Assert.Contains("Recognition kernel loaded.", report);
            Assert.Contains("Memory usage: working set:", report);
            Assert.Contains("Recognition kernel unloaded.", report);
        }

        [Fact]
        public void PulledDongleSuspendsFramesUntilItIsBack()
        {
            var protection = new TestProtectionService();
            var folder = TestKernel.WriteImages(Enumerable.Range(0, 3).Select(i => TestKernel.Gray(64, 48, (x, y) => (byte)(x + i))));
            using (var kernel = TestKernel.Create(protection))
            {
                var frames = 0;
                kernel.MatrixUpdated += (s, e) => Interlocked.Increment(ref frames);
                TestKernel.PlayImages(kernel.VideoChannels[0], folder, 50, true);
                kernel.Initialize();
                kernel.Start();
                TestKernel.WaitFor(() => frames > 3);

                protection.PullDongle();
                // The pause lets frames already in flight land before the count is sampled.
                Thread.Sleep(100);
                var suspended = frames;
                Thread.Sleep(300);
                Assert.Equal(suspended, frames);

                protection.InsertDongle();
                TestKernel.WaitFor(() => frames > suspended + 3);
            }
        }
    }
}
