/*
 * Checks that a process-unit configuration keeps its settings through an XML save and load, and
 * that loading from an empty storage puts every setting back to its default. ChangedConfiguration
 * builds a configuration with settings moved off their defaults. Values flattens fourteen settings
 * into one array so that whole configurations can be compared at once. XmlRoundTrip writes to an
 * in-memory stream and reads the same bytes back.
 */
using System;
using System.IO;
using Dalledor.Storage;
using Dalledor.Storage.Xml;
using Recar2.Algorithms;
using Recar2.ProcessUnit;
using Xunit;

namespace Recar2.Tests
{
    /// <summary>
    /// The configuration rules the kernel's save/load rests on: settings through XML storage, defaults for absent parts.
    /// </summary>
    public sealed class ConfigurationRulesTests
    {
        private static void XmlRoundTrip(Action<IObjectStorageWriter> save, Action<IObjectStorageReader> load)
        {
            using (var stream = new MemoryStream())
            {
                XmlDataFormat.SerializeTo(stream, XmlWriterContext.Default, save);
                // Rewinds the stream so the load reads from the start of what was just written,
                // not from the end the save left it at.
                stream.Position = 0;
                XmlDataFormat.DeserializeFrom(stream, XmlReaderContext.Default, load);
            }
        }

        private static object[] Values(ProcessRfmUnitConfiguration c)
        {
            // Both sides of each comparison are built by this method, so positions line up, and
            // xUnit compares the arrays element by element.
            return new object[]
            {
                c.IsActive.Value, c.MotionDetectMethod.Value, c.DecisionKeepTimeout.Value, c.FrameQueueSize.Value,
                c.IsColorImageEnabled.Value, c.IsCopyImagesInMotionsFrames.Value, c.BlockByPrevDecisionMode.Value,
                c.BlockUp.Value, c.BlockDown.Value, c.BlockUndefined.Value, c.FrozenBlockEnabled.Value,
                c.FrozenCounter.Value, c.FrozenPlateZoneIntersection.Value, c.KnownPlateListEnabled.Value
            };
        }

        private static ProcessRfmUnitConfiguration ChangedConfiguration()
        {
            var c = new ProcessRfmUnitConfiguration(VideoChannelMode.Default);
            c.IsActive.Value = false;
            c.MotionDetectMethod.Value = MotionDetectMethod.AlwaysDetect;
            c.DecisionKeepTimeout.Value = TimeSpan.FromSeconds(42.5);
            c.FrameQueueSize.Value = 7;
            c.IsColorImageEnabled.Value = true;
            c.IsCopyImagesInMotionsFrames.Value = true;
            c.BlockByPrevDecisionMode.Value = BlockByPrevDecisionMode.Last;
            c.BlockUp.Value = true;
            c.BlockDown.Value = true;
            c.BlockUndefined.Value = true;
            c.FrozenBlockEnabled.Value = true;
            c.FrozenCounter.Value = 33;
            c.FrozenPlateZoneIntersection.Value = 0.3;
            c.KnownPlateListEnabled.Value = false;
            return c;
        }

        [Fact]
        public void ProcessUnitConfigurationSurvivesXml()
        {
            var saved = ChangedConfiguration();
            var loaded = new ProcessRfmUnitConfiguration(VideoChannelMode.Default);

            XmlRoundTrip(saved.SaveConfiguration, loaded.LoadConfiguration);

            Assert.Equal(Values(saved), Values(loaded));
        }

        [Fact]
        public void AbsentPartsFallBackToDefaults()
        {
            var defaults = Values(new ProcessRfmUnitConfiguration(VideoChannelMode.Default));
            var configuration = ChangedConfiguration();
            // Guards the test: if the changed values equalled the defaults, the next assertion
            // would pass even if loading did nothing.
            Assert.NotEqual(defaults, Values(configuration));

            // No parameters and no DuplicateDecisionBlocker/DirectionalDecisionBlocker/FrozenDecisionBlocker children.
            configuration.LoadConfiguration(new MemoryStorageReader(new MemoryStorage()));

            Assert.Equal(defaults, Values(configuration));
        }
    }
}
