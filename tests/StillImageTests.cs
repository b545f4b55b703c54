/*
 * Recognises drawn plates in single images on the image-process channel: through
 * Kernel.ProcessImage, through the channel's ImageProcessed directly, with Cyrillic output
 * switched on, and through the process unit to derive the car zone around a plate. PlateScene
 * draws the plates, so the expected number and stencil follow from the drawn text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using Recar2.Algorithms;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    public class StillImageTests
    {
        [Fact]
        public void PlateInStillImageIsRecognized()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                kernel.Initialize();
                var channel = kernel.VideoChannels.Single(c => c.Intended == ChannelIntend.ImageProcess);
                var image = PlateScene.WithPlate("A123BC77", 80, 100);

                var decision = Assert.Single(kernel.ProcessImage(image, channel.Id));
                Assert.Equal("A123BC77", decision.Plate.Number);
                Assert.Equal("RU_N01_a000aa00", decision.Plate.Stencil.Id);
                // A plate box of spaces has no glyphs, so nothing is recognised.
                Assert.Empty(kernel.ProcessImage(PlateScene.WithPlate("        ", 80, 100), channel.Id));
                // Passing the id of channel 0 instead of the image channel is expected to be
                // refused with ArgumentException.
                Assert.Throws<ArgumentException>(() => kernel.ProcessImage(image, kernel.VideoChannels[0].Id));
                // Sends the same image through the channel's ImageProcessed without the kernel,
                // with a fresh preparation configuration and no cancellation.
                var plate = Assert.Single(channel.ImageProcessed.Process(image, new ConvenientMatrixPreparationConfiguration(), CancellationToken.None));
                Assert.Equal("A123BC77", plate.Number);
            }
        }

        [Fact]
        public void DenormalizedPlateComesBackInCyrillic()
        {
            // Built directly rather than through TestKernel.Create, which has no way to set
            // DenormalizeToCyrillic.
            var parameters = new KernelInitializationParameters
            {
                ProtectionService = new TestProtectionService(),
                UseIntegratedLogSubsystem = false,
                DenormalizeToCyrillic = true
            };
            using (var kernel = new Kernel(parameters))
            {
                kernel.Initialize();
                var channel = kernel.VideoChannels.Single(c => c.Intended == ChannelIntend.ImageProcess);

                var decision = Assert.Single(kernel.ProcessImage(PlateScene.WithPlate("A123BC77", 80, 100), channel.Id));

                // The same drawn plate comes back with its letters as lower-case Cyrillic.
                Assert.Equal("а123вс77", decision.Plate.Number);
            }
        }

        [Fact]
        public void CarZoneSurroundsTheRecognizedPlate()
        {
            using (var kernel = TestKernel.Create(new TestProtectionService()))
            {
                kernel.Initialize();
                var processUnit = kernel.VideoChannels.Single(c => c.Intended == ChannelIntend.ImageProcess).ProcessUnit;
                var variants = processUnit.ProcessImage(PlateScene.WithPlate("A123BC77", 80, 180), new ConvenientMatrixPreparationProvider().Algorithm,
                    CancellationToken.None).Select(v => v.Variant).ToList();

                // A single plate gives a single zone.
                var zone = Assert.Single(CarClassAlg.GetCarZones(variants, PlateScene.Width, PlateScene.Height, 1.5, 4));

                Assert.True(zone.Contains(variants[0].SymbolsRect));
                Assert.True(new Rectangle(0, 0, PlateScene.Width, PlateScene.Height).Contains(zone));
                // The zone reaches more than one plate height above the plate.
                Assert.True(zone.Top < variants[0].SymbolsRect.Top - variants[0].SymbolsRect.Height);

                var cars = new[] { new Rectangle(0, 0, 100, 100), new Rectangle(200, 0, 100, 100) };
                var plates = new[] { new Rectangle(40, 40, 20, 10), new Rectangle(120, 150, 20, 10) };
                // The first plate lies inside the first car and adds nothing; the second lies
                // outside both cars and is appended as a zone of its own.
                Assert.Equal(cars.Concat(new[] { plates[1] }), CarClassAlg.FinalCarZones(cars, plates));
            }
        }
    }
}
