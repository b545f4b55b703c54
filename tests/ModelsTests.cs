/*
 * Drives plate-model settings through a ModelsRepository built from the test protection service
 * and the folder of the kernel assembly. It covers toggling models, priorities and stencil weights
 * and applying them, hiding models whose signature is denied or missing, and rejecting unknown ids
 * and out-of-range weights.
 */
using System;
using System.IO;
using System.Linq;
using Recar2.Protection;
using Xunit;

namespace Recar2.Tests
{
    /// <summary>
    /// Plate models through the models repository, built as the kernel builds it.
    /// </summary>
    public class ModelsTests
    {
        private static ModelsRepository Repository(TestProtectionService protection)
        {
            return new ModelsRepository(protection.GetDecoder(), new ProtectionServiceModelPrincipal(protection),
                Path.GetDirectoryName(typeof(ModelsRepository).Assembly.Location));
        }

        private static double Weight(IStencilWeightsProvider repository, string stencilId)
        {
            // Single fails when the stencil is absent or listed twice, so the lookups below also
            // prove that a stencil stays in Weights.
            return repository.Weights.Single(w => w.Key.Id == stencilId).Value;
        }

        [Fact]
        public void AppliedSettingsChangeActiveModelsAndStencilWeights()
        {
            var repository = Repository(new TestProtectionService());
            var models = repository.Settings.Models;
            repository.LoadModels();

            Assert.Equal(new[] { "ru" }, repository.PlateModels.Select(m => m.Id));
            Assert.False(models["by"].IsEnabled);

            models["by"].IsEnabled = true;
            models["by"].Priority = 2;
            models["ru"].Stencils["RU_N02_a000aa100"].Weight = 0.25;
            // After Apply, by is expected ahead of ru, in line with the priority of 2 just set.
            repository.Settings.Apply();

            Assert.Equal(new[] { "by", "ru" }, repository.PlateModels.Select(m => m.Id));
            Assert.Equal(0.25, Weight(repository, "RU_N02_a000aa100"));
            Assert.Equal(1, Weight(repository, "BY_N01_0000aa0"));

            models["by"].IsEnabled = false;
            repository.Settings.Apply();

            Assert.Equal(new[] { "ru" }, repository.PlateModels.Select(m => m.Id));
            // A disabled model's stencils stay listed with a weight of 0 rather than being
            // dropped.
            Assert.Equal(0, Weight(repository, "BY_N01_0000aa0"));
        }

        [Fact]
        public void OnlyModelsAllowedBySignatureAreOffered()
        {
            var protection = new TestProtectionService();
            protection.Signatures[new Signature("Model", "by")] = SignaturePermission.Deny;
            // Each case builds a new repository, because the signatures are changed on the
            // protection service between cases.
            Assert.Equal(new[] { "ru" }, Repository(protection).Settings.Models.Select(m => m.Id));

            protection.Signatures[new Signature("Model", "by")] = SignaturePermission.Allow;
            protection.Signatures.Remove(new Signature("Model", "ru"));
            var models = Repository(protection).Settings.Models;
            Assert.Equal(new[] { "by" }, models.Select(m => m.Id));
            // With ru's signature gone, by is the only model offered, and it is expected to be
            // enabled.
            Assert.True(models["by"].IsEnabled);

            protection.Signatures.Clear();
            // With no model signatures at all, building the repository itself throws.
            Assert.Throws<InvalidOperationException>(() => Repository(protection));
        }

        [Fact]
        public void IdsAndWeightsAreChecked()
        {
            var models = Repository(new TestProtectionService()).Settings.Models;
            var stencils = models["ru"].Stencils;

            // The indexer also accepts the short form and resolves it to the full stencil id.
            Assert.Equal("RU_N01_a000aa00", stencils["RU_a888aa88"].Id);
            Assert.Throws<ArgumentException>(() => stencils["RU_N99_a000"]);
            Assert.Throws<ArgumentException>(() => models["xx"]);
            // Weights above 1 are rejected by the setter.
            Assert.Throws<ArgumentOutOfRangeException>(() => stencils["RU_N01_a000aa00"].Weight = 1.5);
        }
    }
}
