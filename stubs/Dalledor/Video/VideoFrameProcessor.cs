// Stand-in for the Dalledor framework (outside code): the chain of video pre-processing algorithms of Dalledor.Video.
using System.Collections.Generic;
using System.Linq;
using Dalledor.Imaging;
using Dalledor.Setup;
using Dalledor.Storage;

namespace Dalledor.Video
{
    /// <summary>
    /// The settings of a pre-processing algorithm.
    /// </summary>
    public interface IVideoProcessAlgConfiguration
    {
        void Save(IObjectStorageWriter writer);

        void Load(IObjectStorageReader reader);
    }

    /// <summary>
    /// A video pre-processing algorithm and its configuration.
    /// </summary>
    public interface IVideoProcessAlgProvider
    {
        string AlgorithmName { get; }

        IVideoProcessAlgConfiguration Configuration { get; set; }

        IVideoProcessAlgConfiguration CreateDefaultConfiguration();
    }

    /// <summary>
    /// Works on a frame in place.
    /// </summary>
    internal interface IVideoFrameAlgorithm
    {
        void Process(IImageMatrix matrix);
    }

    /// <summary>
    /// Runs its algorithms, in order, on each frame.
    /// </summary>
    public class CompositeVideoFrameProcessor
    {
        public CompositeVideoFrameProcessor(IVideoProcessAlgProvider[] algorithms)
        {
            Verify.Argument.IsNotNull(algorithms, nameof(algorithms));
            Algorithms = algorithms.ToList().AsReadOnly();
        }

        public IReadOnlyList<IVideoProcessAlgProvider> Algorithms { get; }

        /// <summary>
        /// One setup control per algorithm, bound to its configuration.
        /// </summary>
        public IEnumerable<ISetupControl> CreateSetupControls(IVideoSource videoSource, MatrixType matrixType)
        {
            return Algorithms
                .Select(a => new VideoProcessAlgSetupControl(a, a.Configuration ?? (a.Configuration = a.CreateDefaultConfiguration())))
                .ToArray();
        }

        internal void Process(IImageMatrix matrix)
        {
            foreach (var algorithm in Algorithms.OfType<IVideoFrameAlgorithm>())
                algorithm.Process(matrix);
        }
    }

    /// <summary>
    /// The setup page of one pre-processing algorithm: edits <see cref="Configuration"/>.
    /// </summary>
    public sealed class VideoProcessAlgSetupControl : ISetupControl
    {
        internal VideoProcessAlgSetupControl(IVideoProcessAlgProvider algorithm, IVideoProcessAlgConfiguration configuration)
        {
            Algorithm = algorithm;
            Configuration = configuration;
        }

        public IVideoProcessAlgProvider Algorithm { get; }

        public IVideoProcessAlgConfiguration Configuration { get; }
    }
}
