// Stand-in for the Dalledor framework (outside code): video sources of Dalledor.Video.
// The no-signal source plays and sends nothing; the image-files source stands in for a camera.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;

namespace Dalledor.Video
{
    public enum VideoSourceState
    {
        Closed,
        Ready,
        Connected,
        Playing,
        Stopped
    }

    public class MatrixUpdatedEventArgs : EventArgs
    {
        public MatrixUpdatedEventArgs(DateTime timeStamp)
        {
            TimeStamp = timeStamp;
        }

        public DateTime TimeStamp { get; }
    }

    /// <summary>
    /// A frame sent by a video source.
    /// </summary>
    public class VideoFrameEventArgs : MatrixUpdatedEventArgs
    {
        public VideoFrameEventArgs(DateTime timeStamp, IImageMatrix frame)
            : base(timeStamp)
        {
            Verify.Argument.IsNotNull(frame, nameof(frame));
            Frame = frame;
        }

        /// <summary>
        /// The frame: a <see cref="Matrix"/> or a <see cref="ColorMatrix"/>.
        /// </summary>
        public IImageMatrix Frame { get; }
    }

    /// <summary>
    /// A video source: Closed -> Open -> Ready -> Start -> Playing; Stop -> Stopped; Close -> Closed.
    /// </summary>
    public interface IVideoSource
    {
        /// <summary>
        /// Raised on the source's thread for each frame.
        /// </summary>
        event EventHandler<VideoFrameEventArgs> FrameReceived;

        VideoSourceState State { get; }

        void Open();

        void Close();

        void Start();

        void Stop();
    }

    /// <summary>
    /// The source of a channel without video: opens and plays, sends no frames.
    /// </summary>
    internal sealed class NoSignalVideoSource : IVideoSource
    {
        private volatile VideoSourceState _state;

        public event EventHandler<VideoFrameEventArgs> FrameReceived
        {
            add { }
            remove { }
        }

        public VideoSourceState State => _state;

        public void Open()
        {
            if (_state == VideoSourceState.Closed)
                _state = VideoSourceState.Ready;
        }

        public void Close()
        {
            _state = VideoSourceState.Closed;
        }

        public void Start()
        {
            if (_state != VideoSourceState.Closed)
                _state = VideoSourceState.Playing;
        }

        public void Stop()
        {
            if (_state == VideoSourceState.Playing)
                _state = VideoSourceState.Stopped;
        }
    }

    /// <summary>
    /// Stands in for a camera: plays the images (png, bmp, jpg) of <see cref="Folder"/> in name order at
    /// <see cref="Fps"/> on its own thread, optionally looping. After the last image without looping it stays
    /// <see cref="VideoSourceState.Connected"/> and sends nothing. Start plays from the first image.
    /// </summary>
    public sealed class ImageFilesVideoSource : IVideoSource, IDisposable
    {
        private static readonly string[] Extensions = { ".png", ".bmp", ".jpg", ".jpeg" };
        private static readonly ILog Log = LogManager.GetLog(typeof(ImageFilesVideoSource));

        private readonly object _sync = new object();
        private volatile VideoSourceState _state;
        private double _fps = 25;
        private int _run;

        public event EventHandler<VideoFrameEventArgs> FrameReceived;

        public string Folder { get; set; }

        public double Fps
        {
            get { return _fps; }
            set
            {
                Verify.Argument.IsPositive(value, nameof(value));
                _fps = value;
            }
        }

        public bool Loop { get; set; }

        public VideoSourceState State => _state;

        public void Open()
        {
            lock (_sync)
            {
                if (_state == VideoSourceState.Closed)
                    _state = VideoSourceState.Ready;
            }
        }

        /// <summary>
        /// Plays from the first image; does nothing while playing or closed.
        /// </summary>
        public void Start()
        {
            lock (_sync)
            {
                if (_state == VideoSourceState.Closed || _state == VideoSourceState.Playing)
                    return;

                _state = VideoSourceState.Playing;
                var run = ++_run;
                var folder = Folder;
                new Thread(() => Play(run, folder)) { IsBackground = true, Name = "ImageFilesVideoSource" }.Start();
            }
        }

        /// <summary>
        /// Stops playing; once it returns no frame is sent.
        /// </summary>
        public void Stop()
        {
            lock (_sync)
            {
                if (_state == VideoSourceState.Playing || _state == VideoSourceState.Connected)
                    Halt(VideoSourceState.Stopped);
            }
        }

        public void Close()
        {
            lock (_sync)
                Halt(VideoSourceState.Closed);
        }

        public void Dispose()
        {
            Close();
        }

        private void Halt(VideoSourceState state)
        {
            _run++;
            _state = state;
            Monitor.PulseAll(_sync);
        }

        private void Play(int run, string folder)
        {
            var files = new string[0];
            try
            {
                files = Directory.GetFiles(folder)
                    .Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                    .OrderBy(f => f, StringComparer.Ordinal)
                    .ToArray();
            }
            catch (Exception exc) when (!exc.IsCritical())
            {
                Log.Error($"Unable to list the images of '{folder}'.", exc);
            }

            var clock = Stopwatch.StartNew();
            var due = TimeSpan.Zero;
            for (var i = 0; i < files.Length; i = Loop && i + 1 == files.Length ? 0 : i + 1)
            {
                var frame = TryLoad(files[i]);
                lock (_sync)
                {
                    if (run != _run)
                        return;

                    if (frame != null)
                        Send(frame);

                    due += TimeSpan.FromSeconds(1 / _fps);
                    while (run == _run && clock.Elapsed < due)
                        Monitor.Wait(_sync, due - clock.Elapsed);

                    if (run != _run)
                        return;
                }
            }

            lock (_sync)
            {
                if (run == _run)
                    _state = VideoSourceState.Connected;
            }
        }

        private static ColorMatrix TryLoad(string file)
        {
            try
            {
                var frame = new ColorMatrix();
                using (var bitmap = new Bitmap(file))
                    frame.Load(bitmap);
                return frame;
            }
            catch (Exception exc) when (!exc.IsCritical())
            {
                Log.Error($"Unable to load the image '{file}'.", exc);
                return null;
            }
        }

        private void Send(ColorMatrix frame)
        {
            try
            {
                FrameReceived?.Invoke(this, new VideoFrameEventArgs(DateTime.Now, frame));
            }
            catch (Exception exc) when (!exc.IsCritical())
            {
                Log.Error("A frame handler failed.", exc);
            }
        }
    }
}
