/*
 * Plays three frames once through a channel configured to reconnect. It checks that frames stop
 * when the folder runs out and resume after the one-second update and reconnection timeouts
 * restart the source.
 */
using System.Linq;
using System.Threading;
using Xunit;

namespace Recar2.Tests
{
    public class ReconnectionTests
    {
        [Fact]
        public void StalledSourceIsRestartedAfterTheUpdateTimeout()
        {
            var folder = TestKernel.WriteImages(Enumerable.Range(0, 3).Select(i => TestKernel.Gray(40, 30, (x, y) => (byte)(i * 50))));
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                // Loaded before Initialize and Start, so the channel starts with this source and
                // reconnection feature.
                TestKernel.LoadConfiguration(kernel,
                    "<Storage><VideoChannels><VideoChannel Id=\"0\">" +
                    "<VideoSourceType Value=\"ImageFilesVideoSourceProvider\" />" +
                    $"<VideoSource><Folder Value=\"{folder}\" /><Fps Value=\"20\" /><Loop Value=\"False\" /></VideoSource>" +
                    "<Features><ReconnectionFeature><Reconnection Value=\"True\" /><UpdateMatrixTimeout Value=\"00:00:01\" />" +
                    "<ReconnectionTimeout Value=\"00:00:01\" /></ReconnectionFeature></Features>" +
                    "</VideoChannel></VideoChannels></Storage>");
                var frames = 0;
                kernel.MatrixUpdated += (s, e) => Interlocked.Increment(ref frames);

                kernel.Initialize();
                kernel.Start();
                TestKernel.WaitFor(() => frames == 3);
                Thread.Sleep(300);
                // Loop is off, so no fourth frame arrives before the update timeout.
                Assert.Equal(3, frames);

                // Three more frames mean the source was restarted and played the folder again.
                TestKernel.WaitFor(() => frames >= 6);
            }
        }
    }
}
