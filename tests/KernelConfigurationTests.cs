/*
 * Checks that kernel configuration survives saving and loading. The first test changes model,
 * decision, group, channel, video source, distortion, process-unit, car detector and reconnection
 * settings in one kernel and saves them to text. It then disposes that kernel, loads the text into
 * a new kernel and asserts each value. The second test changes a channel, then loads a document
 * holding only that channel's bare element, and expects every changed part to fall back to its
 * default.
 */
using System;
using System.Linq;
using Dalledor.IPL;
using Dalledor.Storage;
using Dalledor.Video;
using Recar2.ProcessUnit;
using Xunit;

namespace Recar2.Tests
{
    public class KernelConfigurationTests
    {
        [Fact]
        public void ChangedConfigurationSurvivesXmlRoundTripIntoFreshKernel()
        {
            // The folder path is compared with the reloaded image source's folder, so it must stay
            // the same across both kernels.
            var folder = TestFolder.Create();
            string saved;
            // The first kernel is disposed before the second is created, so only the saved string
            // carries state between them.
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                kernel.ModelsSettings.Models["by"].IsEnabled = true;
                kernel.ModelsSettings.Models["by"].Priority = 2;
                kernel.ModelsSettings.Models["ru"].Stencils["RU_N02_a000aa100"].Weight = 0.25;
                kernel.DecisionHelper.MinPlateSimilarity = 0.7;
                var gate = kernel.VideoChannelGroups.Create(3, "Gate");
                var channel = kernel.VideoChannels[0];
                channel.ChannelName = "Gate in";
                channel.Group = gate;
                channel.VehicleDirections.Up = VehicleDirection.Exit;
                channel.VehicleDirections.Down = VehicleDirection.Entry;
                // The frame rate of 12 and the true flag are read back as the source's Fps and
                // Loop.
                TestKernel.PlayImages(channel, folder, 12, true);
                channel.ProcessingFpsLimit = 6;
                var distortion = (CorrectDistortionConfiguration)channel.VideoProcessAlgorithms.OfType<CorrectDistortionAlgProvider>().Single().Configuration;
                distortion.IsEnabled = true;
                distortion.Coefficient = 0.2;
                channel.ProcessUnitConfiguration.BlockDown.Value = true;
                channel.ProcessUnitConfiguration.DecisionKeepTimeout.Value = TimeSpan.FromSeconds(7);
                channel.ProcessUnit.Algorithms.CarDetector.IsEnabled = true;
                channel.ProcessUnit.Algorithms.CarDetector.ClassificationThreshold = 0.3;
                var algorithmsStorage = new MemoryStorage();
                // Separately from the kernel save, checks that a process-unit configuration built
                // with the channel's algorithms writes an Algorithms child.
                new ProcessRfmUnitConfiguration(kernel.VideoChannelsMode, channel.ProcessUnit.Algorithms).SaveConfiguration(new MemoryStorageWriter(algorithmsStorage));
                Assert.NotNull(new MemoryStorageReader(algorithmsStorage).TryGetChildStorage("Algorithms"));
                channel.Features.Get<ReconnectionFeature>().Parameters =
                    new ReconnectionFeatureParameters(true, TimeSpan.FromMinutes(20), false, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), 2);
                // Saving happens inside the using block, while the kernel and all changes above
                // are still live.
                saved = TestKernel.SaveConfiguration(kernel);
            }

            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                TestKernel.LoadConfiguration(kernel, saved);

                Assert.True(kernel.ModelsSettings.Models["by"].IsEnabled);
                Assert.Equal(2, kernel.ModelsSettings.Models["by"].Priority);
                Assert.Equal(0.25, kernel.ModelsSettings.Models["ru"].Stencils["RU_N02_a000aa100"].Weight);
                Assert.Equal(0.7, kernel.DecisionHelper.MinPlateSimilarity);
                var channel = kernel.VideoChannels[0];
                Assert.Equal("Gate in", channel.ChannelName);
                Assert.Equal("Gate", channel.Group.Name);
                Assert.Equal(3, channel.Group.Id);
                Assert.Equal(VehicleDirection.Exit, channel.VehicleDirections.Up);
                Assert.Equal(VehicleDirection.Entry, channel.VehicleDirections.Down);
                var source = Assert.IsType<ImageFilesVideoSource>(channel.VideoSource);
                Assert.Equal(folder, source.Folder);
                Assert.Equal(12, source.Fps);
                Assert.True(source.Loop);
                Assert.Equal(6, channel.ProcessingFpsLimit);
                var distortion = (CorrectDistortionConfiguration)channel.VideoProcessAlgorithms.OfType<CorrectDistortionAlgProvider>().Single().Configuration;
                Assert.True(distortion.IsEnabled);
                Assert.Equal(0.2, distortion.Coefficient);
                // Blocking and the keep timeout were set on the configuration but are read from
                // the process unit and its directional blocker, so loading has to apply the
                // configuration to the unit.
                Assert.True(channel.ProcessUnit.DirectionalDecisionBlocker.BlockDown);
                Assert.Equal(TimeSpan.FromSeconds(7), channel.ProcessUnit.DecisionKeepTimeout);
                Assert.True(channel.ProcessUnit.Algorithms.CarDetector.IsEnabled);
                Assert.Equal(0.3, channel.ProcessUnit.Algorithms.CarDetector.ClassificationThreshold);
                // The asserted values match the first, third, fifth and last constructor arguments
                // used before saving; the 20-minute and 3-second arguments are not checked here.
                var reconnection = channel.Features.Get<ReconnectionFeature>().Parameters;
                Assert.True(reconnection.CyclicReconnection);
                Assert.False(reconnection.Reconnection);
                Assert.Equal(TimeSpan.FromSeconds(4), reconnection.ReconnectionTimeout);
                Assert.Equal(2, reconnection.RetryCount);
            }
        }

        [Fact]
        public void ChannelDocumentWithoutItsPartsGivesDefaults()
        {
            // The protection service's limit of 15 is the fps value expected after the reset,
            // distinct from the 5 set below.
            using (var kernel = TestKernel.Create(new TestProtectionService { FpsLimit = 15 }))
            {
                var channel = kernel.VideoChannels[0];
                channel.ChannelName = "Gate in";
                channel.Group = kernel.VideoChannelGroups.Create();
                channel.VehicleDirections.Down = VehicleDirection.Entry;
                channel.ProcessingFpsLimit = 5;
                channel.Features.Get<ReconnectionFeature>().Parameters =
                    new ReconnectionFeatureParameters(true, TimeSpan.FromMinutes(20), false, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(4), 2);

                // The document names channel 0 but carries none of its parts, so each value set
                // above has to be replaced by a default rather than kept.
                TestKernel.LoadConfiguration(kernel, "<Storage><VideoChannels><VideoChannel Id=\"0\" /></VideoChannels></Storage>");

                Assert.Equal("Camera 1", channel.ChannelName);
                Assert.Null(channel.Group);
                // The group created above disappears because the document lists no groups.
                Assert.Empty(kernel.VideoChannelGroups);
                Assert.Equal(VehicleDirection.Undefined, channel.VehicleDirections.Down);
                Assert.Equal(15, channel.ProcessingFpsLimit);
                // Same, not Equal: the channel has to end up with the shared default instances
                // themselves.
                Assert.Same(kernel.VideoManager.DefaultVideoSource, channel.VideoSourceInfo);
                Assert.Same(ReconnectionFeatureParameters.Defaults, channel.Features.Get<ReconnectionFeature>().Parameters);
            }
        }
    }
}
