/*
 * Wraps one video channel for consumers and exposes its log, id, name, source and working state by
 * reading the channel on every access, plus a matrix and colour matrix supplied by the caller
 * rather than taken from the channel. The constructor subscribes to the channel's Started and
 * Stopped events and re-raises them from this object. Dispose detaches those handlers.
 */
using System;
using Dalledor;
using Dalledor.Diagnostics.Logs;
using Dalledor.Imaging;
using Dalledor.Video;

namespace Recar2
{
    internal sealed class VideoChannelContext : IVideoChannelContext
    {
        private readonly VideoChannel _channel;

        /// <summary>
        /// All three arguments must be non-null. The handlers attached here keep this context
        /// referenced by the channel until Dispose runs.
        /// </summary>
        public VideoChannelContext(VideoChannel channel, Matrix matrix, ColorMatrix colorMatrix)
        {
            Dalledor.Verify.Argument.IsNotNull(channel, nameof(channel));
            Dalledor.Verify.Argument.IsNotNull(matrix, nameof(matrix));
            Dalledor.Verify.Argument.IsNotNull(colorMatrix, nameof(colorMatrix));
            _channel = channel;
            Matrix = matrix;
            ColorMatrix = colorMatrix;

            _channel.Started += OnVideoChannelStarted;
            _channel.Stopped += OnVideoChannelStopped;
        }

        private void OnVideoChannelStarted(object sender, EventArgs e)
        {
            // Re-raised with this context as sender, so handlers see the context and not the
            // underlying channel.
            VideoChannelStarted?.Invoke(this, e);
        }

        private void OnVideoChannelStopped(object sender, EventArgs e)
        {
            VideoChannelStopped?.Invoke(this, e);
        }

        public ILog Log => _channel.Log;

        public int VideoChannelId => _channel.Id;

        public string VideoChannelName => _channel.ChannelName;

        public IVideoSource VideoSource => _channel.VideoSource;

        /// <summary>
        /// Without a process unit on the channel this reports false instead of throwing.
        /// </summary>
        public bool IsColorMatrixAvailable => _channel.ProcessUnit?.IsColorImageEnabled ?? false;

        public Matrix Matrix { get; }

        public ColorMatrix ColorMatrix { get; }

        public bool IsWorking => _channel.IsWorking;
        public bool IsDisposed { get; private set;}

        public void Dispose()
        {
            // The guard makes repeated Dispose calls harmless. Properties still read the channel
            // after disposal.
            if (!IsDisposed)
            {
                _channel.Started -= OnVideoChannelStarted;
                _channel.Stopped -= OnVideoChannelStopped;
                IsDisposed = true;
            }
        }

        public event EventHandler VideoChannelStarted;
        public event EventHandler VideoChannelStopped;
    }
}
