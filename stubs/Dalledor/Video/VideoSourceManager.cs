// Stand-in for the Dalledor framework (outside code): registry of video-source providers of Dalledor.Video.
// Providers: the no-signal source (the default) and the image-files source.
using System;
using System.Collections.Generic;
using System.Linq;
using Dalledor.Storage;

namespace Dalledor.Video
{
    /// <summary>
    /// Saves and loads the settings of a provider's video source.
    /// </summary>
    public interface IVideoSourceConfiguration
    {
        void SaveVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageWriter writer);

        void LoadVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageReader reader);
    }

    /// <summary>
    /// Creates video sources of one kind.
    /// </summary>
    public interface IVideoSourceProvider
    {
        IVideoSource CreateVideoSource();

        /// <summary>
        /// The configuration of the provider's sources; null when they have nothing to persist.
        /// </summary>
        IVideoSourceConfiguration TryGetConfiguration();
    }

    /// <summary>
    /// A registered kind of video source.
    /// </summary>
    public class VideoSourceInfo
    {
        internal VideoSourceInfo(IVideoSourceProvider provider)
        {
            Provider = provider;
        }

        public IVideoSourceProvider Provider { get; }
    }

    /// <summary>
    /// Provides the no-signal source: it opens and plays, and sends no frames.
    /// </summary>
    public sealed class NoSignalVideoSourceProvider : IVideoSourceProvider
    {
        public IVideoSource CreateVideoSource()
        {
            return new NoSignalVideoSource();
        }

        public IVideoSourceConfiguration TryGetConfiguration()
        {
            return null;
        }
    }

    /// <summary>
    /// Provides <see cref="ImageFilesVideoSource"/>; saves and loads its Folder, Fps and Loop.
    /// </summary>
    public sealed class ImageFilesVideoSourceProvider : IVideoSourceProvider, IVideoSourceConfiguration
    {
        public IVideoSource CreateVideoSource()
        {
            return new ImageFilesVideoSource();
        }

        public IVideoSourceConfiguration TryGetConfiguration()
        {
            return this;
        }

        public void SaveVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageWriter writer)
        {
            var source = AsImageFiles(videoSource);
            Verify.Argument.IsNotNull(writer, nameof(writer));

            if (source.Folder != null)
                writer.WriteParameter("Folder", source.Folder);
            writer.WriteParameter("Fps", source.Fps);
            writer.WriteParameter("Loop", source.Loop);
        }

        public void LoadVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageReader reader)
        {
            var source = AsImageFiles(videoSource);
            Verify.Argument.IsNotNull(reader, nameof(reader));

            source.Folder = reader.TryReadParameter("Folder", source.Folder);
            source.Fps = reader.TryReadParameter("Fps", source.Fps);
            source.Loop = reader.TryReadParameter("Loop", source.Loop);
        }

        private static ImageFilesVideoSource AsImageFiles(IVideoSource videoSource)
        {
            Verify.Argument.IsTrue(videoSource is ImageFilesVideoSource, nameof(videoSource),
                "The video source is not an image-files source.");
            return (ImageFilesVideoSource)videoSource;
        }
    }

    /// <summary>
    /// The registry of video-source providers. It saves which provider new channels get by default.
    /// </summary>
    public class VideoSourceManager : IDisposable
    {
        private readonly VideoSourceInfo[] _videoSources =
        {
            new VideoSourceInfo(new NoSignalVideoSourceProvider()),
            new VideoSourceInfo(new ImageFilesVideoSourceProvider())
        };

        public VideoSourceManager()
        {
            DefaultVideoSource = _videoSources[0];
        }

        /// <summary>
        /// The provider of new channels and of channels whose saved provider is unknown: the no-signal one.
        /// </summary>
        public VideoSourceInfo DefaultVideoSource { get; private set; }

        public IEnumerable<VideoSourceInfo> VideoSources => _videoSources;

        /// <summary>
        /// The provider whose type name is given; null when unknown.
        /// </summary>
        public VideoSourceInfo GetVideoSourceProvider(string typeName)
        {
            return _videoSources.FirstOrDefault(info => info.Provider.GetType().Name == typeName);
        }

        public void SaveConfiguration(IObjectStorageWriter writer)
        {
            Verify.Argument.IsNotNull(writer, nameof(writer));
            writer.WriteParameter("DefaultVideoSource", "Value", DefaultVideoSource.Provider.GetType().Name);
        }

        public void LoadConfiguration(IObjectStorageReader reader)
        {
            Verify.Argument.IsNotNull(reader, nameof(reader));
            var typeName = reader.TryReadParameter("DefaultVideoSource", "Value", string.Empty);
            DefaultVideoSource = GetVideoSourceProvider(typeName) ?? DefaultVideoSource;
        }

        /// <summary>
        /// Nothing to release: the sources belong to their channels.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
