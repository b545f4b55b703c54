// SKELETON (to be replaced): Dalledor.Video, Dalledor.IPL.
using System;
using System.Collections.Generic;
using Dalledor.Imaging;
using Dalledor.Setup;
using Dalledor.Storage;

namespace Dalledor.Video
{
    public enum VideoSourceState { Closed, Ready, Connected, Playing, Stopped }
    public enum FrameField { None, Even, Odd }
    public enum MatrixType { IntensitySingled, IntensitySingledAndColor }

    public class MatrixUpdatedEventArgs : EventArgs
    {
        public MatrixUpdatedEventArgs(DateTime timeStamp) { TimeStamp = timeStamp; }
        public DateTime TimeStamp { get; }
    }

    public interface IVideoSource
    {
        VideoSourceState State { get; }
        void Open();
        void Close();
        void Start();
        void Stop();
    }

    public interface IImageProvider
    {
        event EventHandler<MatrixUpdatedEventArgs> MatrixUpdated;
        void AttachMatrix(IImageMatrix matrix);
        void DetachMatrix(IImageMatrix matrix);
    }

    public interface IVideoProcessAlgConfiguration
    {
        void Save(IObjectStorageWriter writer);
        void Load(IObjectStorageReader reader);
    }

    public interface IVideoProcessAlgProvider
    {
        string AlgorithmName { get; }
        IVideoProcessAlgConfiguration Configuration { get; set; }
        IVideoProcessAlgConfiguration CreateDefaultConfiguration();
    }

    public class CompositeVideoFrameProcessor
    {
        public CompositeVideoFrameProcessor(IVideoProcessAlgProvider[] algorithms) { }
        public IReadOnlyList<IVideoProcessAlgProvider> Algorithms => throw new NotImplementedException();
        public IEnumerable<ISetupControl> CreateSetupControls(IVideoSource videoSource, MatrixType matrixType) => throw new NotImplementedException();
    }

    public class VideoStreamConverter3
    {
        public MatrixType PreferredMatrixType { get; set; }
        public IVideoSource Input { get; set; }
        public IImageProvider Output => throw new NotImplementedException();
        public CompositeVideoFrameProcessor Processor { get; set; }
    }

    public interface IVideoSourceConfiguration
    {
        void SaveVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageWriter writer);
        void LoadVideoSourceConfiguration(IVideoSource videoSource, IObjectStorageReader reader);
    }

    public interface IVideoSourceProvider
    {
        IVideoSource CreateVideoSource();
        IVideoSourceConfiguration TryGetConfiguration();
    }

    public class VideoSourceInfo
    {
        public IVideoSourceProvider Provider => throw new NotImplementedException();
    }

    public class VideoSourceManager : IDisposable
    {
        public VideoSourceInfo DefaultVideoSource => throw new NotImplementedException();
        public IEnumerable<VideoSourceInfo> VideoSources => throw new NotImplementedException();
        public VideoSourceInfo GetVideoSourceProvider(string typeName) => throw new NotImplementedException();
        public void SaveConfiguration(IObjectStorageWriter writer) => throw new NotImplementedException();
        public void LoadConfiguration(IObjectStorageReader reader) => throw new NotImplementedException();
        public void Dispose() { }
    }
}

namespace Dalledor.IPL
{
    using Dalledor.Video;

    public class LinearContrastAlgProvider : IVideoProcessAlgProvider
    {
        public string AlgorithmName => throw new NotImplementedException();
        public IVideoProcessAlgConfiguration Configuration { get; set; }
        public IVideoProcessAlgConfiguration CreateDefaultConfiguration() => throw new NotImplementedException();
    }

    public class CorrectDistortionAlgProvider : IVideoProcessAlgProvider
    {
        public string AlgorithmName => throw new NotImplementedException();
        public IVideoProcessAlgConfiguration Configuration { get; set; }
        public IVideoProcessAlgConfiguration CreateDefaultConfiguration() => throw new NotImplementedException();
    }
}
