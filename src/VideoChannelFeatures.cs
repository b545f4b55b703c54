/*
 * Holds the features attached to one video channel and routes work to them by the interfaces they
 * implement. Add and Remove keep the full list and rebuild three cached arrays from it:
 * pre-process, post-process and configuration features. The frame methods and the save and load
 * methods iterate only those arrays. Configuration is stored under a "Features" child, with one
 * child per feature keyed by its Name. Every public method except Dispose rejects calls after
 * disposal, and Dispose disposes the features that implement IDisposable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Storage;
using Dalledor.Video;

namespace Recar2
{
    /// <summary>
    /// Defines container of video channel features
    /// </summary>
    public sealed class VideoChannelFeatures : IDisposable
    {
        private readonly List<IVideoChannelFeature> _features = new List<IVideoChannelFeature>();
        /// <summary>
        /// The cached arrays start empty so the frame and configuration methods are no-ops before
        /// any Add. A feature implementing several interfaces appears in each matching array, in
        /// insertion order.
        /// </summary>
        private IVideoChannelPreProcessFeature[] _preprocessFeatures = new IVideoChannelPreProcessFeature[0];
        private IVideoChannelPostProcessFeature[] _postprocessFeatures = new IVideoChannelPostProcessFeature[0];
        private IVideoChannelConfigurationFeature[] _configurationFeatures = new IVideoChannelConfigurationFeature[0];

        public VideoChannelFeatures()
        {
        }

        /// <summary>
        /// Returns the first added feature assignable to T, or default(T), which is null for
        /// reference types, when none matches.
        /// </summary>
        public T Get<T>() where T : IVideoChannelFeature
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            return _features.OfType<T>().FirstOrDefault();
        }

        public void Add(IVideoChannelFeature feature)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            Verify.Argument.IsNotNull(feature, nameof(feature));
            // No duplicate check is made, so a feature added twice sits twice in every array and
            // is called twice per frame.
            _features.Add(feature);

            // The arrays are replaced rather than modified, so a loop already running over the old
            // array finishes on its own snapshot.
            _preprocessFeatures = _features.OfType<IVideoChannelPreProcessFeature>().ToArray();
            _postprocessFeatures = _features.OfType<IVideoChannelPostProcessFeature>().ToArray();
            _configurationFeatures = _features.OfType<IVideoChannelConfigurationFeature>().ToArray();
        }

        public void Remove(IVideoChannelFeature feature)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            Verify.Argument.IsNotNull(feature, nameof(feature));
            // List.Remove drops only the first occurrence, and the arrays are rebuilt only when
            // something was actually removed.
            if (_features.Remove(feature))
            {
                _preprocessFeatures = _features.OfType<IVideoChannelPreProcessFeature>().ToArray();
                _postprocessFeatures = _features.OfType<IVideoChannelPostProcessFeature>().ToArray();
                _configurationFeatures = _features.OfType<IVideoChannelConfigurationFeature>().ToArray();
            }
        }

        public void PreProcessVideoFrame(MatrixUpdatedEventArgs e)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            // Features run in the order they were added, each getting the same event args
            // instance.
            foreach (var feature in _preprocessFeatures)
            {
                feature.OnMatrixUpdated(e);
            }
        }

        public void PostProcessVideoFrame(MatrixUpdatedEventArgs e)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            foreach (var feature in _postprocessFeatures)
            {
                feature.OnMatrixUpdated(e);
            }
        }

        public void SaveConfiguration(IObjectStorageWriter writer)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            Verify.Argument.IsNotNull(writer, nameof(writer));

            // Without configuration features, no empty "Features" node is written.
            if (_configurationFeatures.Length > 0)
            {
                var featuresWriter = writer.BeginChildObject("Features");
                foreach (var feature in _configurationFeatures)
                {
                    // The feature's Name is the key LoadConfiguration uses to find this child
                    // again.
                    var fw = featuresWriter.BeginChildObject(feature.Name);
                    feature.Save(fw);
                    featuresWriter.EndChildObject(fw);
                }
                writer.EndChildObject(featuresWriter);
            }
        }

        public void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.State.IsNotDisposed(this, IsDisposed);
            Verify.Argument.IsNotNull(reader, nameof(reader));

            // Without configuration features, the reader is not touched at all.
            if (_configurationFeatures.Length > 0)
            {
                var featuresReader = reader.TryGetChildStorage("Features");
                if (featuresReader != null)
                {
                    foreach (var feature in _configurationFeatures)
                    {
                        var fr = featuresReader.TryGetChildStorage(feature.Name);
                        if (fr != null)
                        {
                            feature.Load(fr);
                        }
                        else
                        {
                            // A feature with no saved child is reset to defaults, so it never
                            // keeps state from before the load.
                            feature.SetDefaults();
                        }
                    }
                }
                else
                {
                    // When the storage has no "Features" node, every configuration feature is
                    // reset to defaults.
                    foreach (var feature in _configurationFeatures)
                    {
                        feature.SetDefaults();
                    }
                }
            }
        }

        public bool IsDisposed { get; private set;}

        public void Dispose()
        {
            if (!IsDisposed)
            {
                // Features that do not implement IDisposable are skipped, and the list itself is
                // not cleared.
                foreach (var feature in _features)
                {
                    (feature as IDisposable)?.Dispose();
                }
                IsDisposed = true;
            }
        }
    }
}
