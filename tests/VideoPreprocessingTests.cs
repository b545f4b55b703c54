/*
 * Checks two frame preprocessing steps on a running kernel. Linear contrast must spread a narrow
 * band of grays over the full 0 to 255 range. The timestamp overlay must change pixels near the
 * top right of both gray and colour frames while leaving the left side alone. The overlay is
 * switched on by the static Utils.ShowDateWithCam flag, which is reset in finally so that other
 * tests see it off.
 */
using System;
using System.Linq;
using System.Threading;
using Dalledor.Imaging;
using Dalledor.IPL;
using Xunit;

namespace Recar2.Tests
{
    public class VideoPreprocessingTests
    {
        [Fact]
        public void LinearContrastStretchesFramesWhenEnabled()
        {
            // Values run from 100 to 149, far from both ends of the byte range.
            var folder = TestKernel.WriteImages(new[] { TestKernel.Gray(60, 40, (x, y) => (byte)(100 + x % 50)) });
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                var channel = kernel.VideoChannels[0];
                TestKernel.PlayImages(channel, folder, 40, true);
                // Two preprocessing setup controls are expected; the single linear contrast
                // provider is then enabled through its configuration.
                Assert.Equal(2, channel.CreateVideoProcessAlgorithmsSetupControls().Count());
                ((LinearContrastConfiguration)channel.VideoProcessAlgorithms.OfType<LinearContrastAlgProvider>().Single().Configuration).IsEnabled = true;
                byte[] frame = null;
                kernel.MatrixUpdated += (s, e) => frame = e.Matrix.Data.ToArray();

                kernel.Initialize();
                kernel.Start();
                TestKernel.WaitFor(() => frame != null);
                kernel.Stop();

                // Stretching maps the darkest input, 100, to 0 and the brightest, 149, to 255.
                Assert.Equal(0, frame.Min());
                Assert.Equal(255, frame.Max());
            }
        }

        [Fact]
        public void TimestampIsDrawnIntoTheTopRightOfEachFrame()
        {
            var image = TestKernel.Gray(320, 120, (x, y) => 128);
            var folder = TestKernel.WriteImages(new[] { image });
            Utils.ShowDateWithCam = true;
            try
            {
                using (var kernel = TestKernel.Create(new TestProtectionService()))
                {
                    TestKernel.PlayImages(kernel.VideoChannels[0], folder, 20, true);
                    byte[] frame = null;
                    kernel.MatrixUpdated += (s, e) => frame = e.Matrix.Data.ToArray();
                    kernel.Initialize();
                    kernel.Start();
                    TestKernel.WaitFor(() => frame != null);
                    kernel.Stop();

                    // Rows 5 to 24 and columns 200 to 314 of the 320-pixel-wide frame must hold at
                    // least one pixel changed from the flat 128.
                    Assert.Contains(Enumerable.Range(5, 20).SelectMany(y => Enumerable.Range(200, 115).Select(x => frame[y * 320 + x])), v => v != 128);
                    // Column 10, from row 40 down to row 119, must stay 128.
                    Assert.All(Enumerable.Range(40, 80).Select(y => frame[y * 320 + 10]), v => Assert.Equal(128, v));
                }

                var colorImage = new ColorMatrix();
                colorImage.Resize(320, 120);
                for (var i = 0; i < colorImage.Data.Length; i++)
                    colorImage.Data[i] = 0xC04020;
                using (var kernel = TestKernel.Create(new TestProtectionService()))
                {
                    var channel = kernel.VideoChannels[0];
                    TestKernel.PlayImages(channel, TestKernel.WriteImages(new[] { colorImage }), 20, true);
                    channel.ProcessUnitConfiguration.IsColorImageEnabled.Value = true;
                    int[] frame = null;
                    // The null check skips events without colour data, so only a colour frame ends
                    // the wait.
                    kernel.MatrixUpdated += (s, e) => frame = e.ColorMatrix?.Data.ToArray();
                    kernel.Initialize();
                    kernel.Start();
                    TestKernel.WaitFor(() => frame != null);
                    kernel.Stop();

                    Assert.Contains(Enumerable.Range(5, 20).SelectMany(y => Enumerable.Range(200, 115).Select(x => frame[y * 320 + x])), v => v != 0xC04020);
                    // A pixel on the left side at mid height must keep the fill colour.
                    Assert.Equal(0xC04020, frame[60 * 320 + 10]);
                }
            }
            finally
            {
                Utils.ShowDateWithCam = false;
            }
        }
    }
}
