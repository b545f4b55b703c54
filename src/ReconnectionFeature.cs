/*
 * Restarts a video channel's source when frames stop arriving and, optionally, on a fixed cycle.
 * Two timers are created stopped: channel start and parameter changes arm them from Parameters,
 * and channel stop disarms them. The stall timer compares the timestamp stored by OnMatrixUpdated
 * with the current time and queues a retry loop on the thread pool, while the cyclic timer queues
 * a single restart. Both tick handlers share TimerSync, so one skips while the other runs, and
 * _reconnectionIsWorking keeps cyclic restarts and new retry loops out while a retry loop is
 * active.
 */
using Dalledor.Diagnostics.Logs;
using Dalledor.Storage;
using Dalledor.Verify;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Recar2
{
    internal sealed class ReconnectionFeature : IVideoChannelConfigurationFeature, IVideoChannelFeature, IVideoChannelPostProcessFeature, IDisposable
    {
        /// <summary>
        /// Stall check timer; while Reconnection is on, both its due time and its period equal
        /// UpdateMatrixTimeout.
        /// </summary>
        private readonly System.Threading.Timer _reconnectionTimer;

        /// <summary>
        /// Fires every CyclicReconnectionTimeout while CyclicReconnection is on.
        /// </summary>
        private readonly System.Threading.Timer _reconnectionCyclicTimer;

        /// <summary>
        /// Both tick handlers take this with TryEnter, so an overlapping tick is dropped instead of
        /// waiting.
        /// </summary>
        private readonly object TimerSync = new object();

        /// <summary>
        /// Set for the duration of the AttemptReconnection loop; Reconnect, CyclicReconnect and
        /// CyclicReconnection read it so that a second restart path is not started.
        /// </summary>
        private bool _reconnectionIsWorking;

        /// <summary>
        /// Holds DateTime.MinValue until the first OnMatrixUpdated call, which keeps the stall
        /// check idle before any frame has arrived.
        /// </summary>
        private DateTime _lastUpdateMatrixTimestamp;

        private IVideoChannelContext VideoChannelContext { get; }

        private ILog Log { get; }

        private ReconnectiontFeatureConfiguration Configuration { get; }

        public ReconnectionFeatureParameters Parameters
        {
            get => Configuration.Parameters;
            set => Configuration.Parameters = value;
        }

        public ReconnectionFeature(IVideoChannelContext videoChannelContext)
        {
            Argument.IsNotNull(videoChannelContext, nameof(videoChannelContext));

            this.VideoChannelContext = videoChannelContext;
            this.Log = videoChannelContext.Log;
            this.Configuration = new ReconnectiontFeatureConfiguration();

            // Both timers start with infinite due time and period, so nothing fires until the
            // channel starts or the parameters change.
            _reconnectionTimer = new System.Threading.Timer(OnReconnectionTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _reconnectionCyclicTimer = new System.Threading.Timer(OnReconnectionCyclicTimerTick, null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

            this.Configuration.ParametersChanged += OnParametersChanged;
            this.VideoChannelContext.VideoChannelStarted += OnVideoChannelStarted;
            this.VideoChannelContext.VideoChannelStopped += OnVideoChannelStopped;
        }

        private void OnVideoChannelStarted(object sender, EventArgs e)
        {
            ConfigureTimersByParameters();
        }

        private void OnVideoChannelStopped(object sender, EventArgs e)
        {
            StopTimers();
        }

        /// <summary>
        /// Ignores changes after Dispose, once the timers have been disposed.
        /// </summary>
        private void OnParametersChanged(object sender, EventArgs e)
        {
            if (!this.IsDisposed)
            {
                ConfigureTimersByParameters();
            }
        }

        private void StopTimers()
        {
            _reconnectionTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            _reconnectionCyclicTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }

        private void ConfigureTimersByParameters()
        {
            var parameters = Parameters;

            if (parameters.Reconnection)
            {
                _reconnectionTimer.Change(parameters.UpdateMatrixTimeout, parameters.UpdateMatrixTimeout);
            }
            else
            {
                _reconnectionTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }

            if (parameters.CyclicReconnection)
            {
                _reconnectionCyclicTimer.Change(parameters.CyclicReconnectionTimeout, parameters.CyclicReconnectionTimeout);
            }
            else
            {
                _reconnectionCyclicTimer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Stops the timers around Stop and Start of the source and re-arms them afterwards, which
        /// also restarts their due times from now; does nothing if the channel has no source.
        /// </summary>
        private void Restart()
        {
            State.IsNotDisposed(this, this.IsDisposed);

            var source = this.VideoChannelContext.VideoSource;

            if (source != null)
            {
                StopTimers();

                source.Stop();
                source.Start();

                ConfigureTimersByParameters();
            }
        }

        /// <summary>
        /// Returns true, and logs it, when the source is gone or stopped or the channel is no
        /// longer working; it is checked before and after each restart and after each delay.
        /// </summary>
        private bool CheckIfCancellationRequested()
        {
            var context = this.VideoChannelContext;

            if (context.VideoSource == null || context.VideoSource.State == Dalledor.Video.VideoSourceState.Stopped || !context.IsWorking)
            {
                this.Log.Debug($"Video channel {context.VideoChannelId}: reconnect attempt canceled by user");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs on a thread pool thread. It enters only if the source is Connected, reconnection is
        /// on and the channel is working. It then restarts the source repeatedly, waiting
        /// ReconnectionTimeout between tries, until it plays, is cancelled or hits the retry limit.
        /// With RetryCount 3 the source is restarted at attempts 1, 2 and 3, and the loop breaks
        /// after the third restart without waiting; with RetryCount 0 only playback or cancellation
        /// ends it.
        /// </summary>
        private async void AttemptReconnection(object state)
        {
            var context = this.VideoChannelContext;
            var log = this.Log;
            var parameters = this.Parameters;

            if (context.VideoSource != null && context.VideoSource.State == Dalledor.Video.VideoSourceState.Connected && parameters.Reconnection && context.IsWorking)
            {
                _reconnectionIsWorking = true;

                int attempt = 0;

                while (context.VideoSource != null && context.IsWorking && context.VideoSource.State != Dalledor.Video.VideoSourceState.Playing)
                {
                    if (CheckIfCancellationRequested())
                    {
                        break;
                    }

                    attempt++;

                    // Text used only for the log; a RetryCount of 0 means no limit.
                    var retryCount = parameters.RetryCount == 0 ? "unlimited" : parameters.RetryCount.ToString();

                    log.Debug($"Video channel {context.VideoChannelId}: attempting reconnect, attempt {attempt} of {retryCount}");

                    Restart();

                    if (CheckIfCancellationRequested() || (parameters.RetryCount > 0 && attempt >= parameters.RetryCount))
                    {
                        break;
                    }

                    // The delay comes after the limit check, so there is no wait after the last
                    // allowed attempt.
                    await Task.Delay(parameters.ReconnectionTimeout).ConfigureAwait(false);

                    if (CheckIfCancellationRequested())
                    {
                        break;
                    }
                }

                _reconnectionIsWorking = false;
            }
        }

        /// <summary>
        /// Performs one restart, checking the conditions again because they can change between
        /// queuing and running.
        /// </summary>
        private void CyclicReconnection(object state)
        {
            var context = this.VideoChannelContext;
            var log = this.Log;
            var parameters = this.Parameters;

            if (context.VideoSource != null && !_reconnectionIsWorking && parameters.CyclicReconnection && context.IsWorking)
            {
                log.Debug($"Video channel {context.VideoChannelId}: cyclic reconnection.");

                Restart();
            }
        }

        private void Reconnect()
        {
            var context = this.VideoChannelContext;
            var parameters = this.Parameters;

            if (context.VideoSource != null && context.VideoSource.State == Dalledor.Video.VideoSourceState.Connected && !_reconnectionIsWorking && parameters.Reconnection && context.IsWorking)
            {
                // Queued rather than run inline, so the tick handler releases TimerSync without
                // waiting for the retry loop.
                ThreadPool.QueueUserWorkItem(AttemptReconnection);
            }
        }

        private void CyclicReconnect()
        {
            var context = this.VideoChannelContext;
            var parameters = this.Parameters;

            if (context.VideoSource != null && !_reconnectionIsWorking && parameters.CyclicReconnection && context.IsWorking)
            {
                ThreadPool.QueueUserWorkItem(CyclicReconnection);
            }
        }

        private void OnReconnectionTimerTick(object state)
        {
            if (this.IsDisposed)
            {
                return;
            }

            var parameters = this.Parameters;

            if (!parameters.Reconnection)
            {
                return;
            }

            // If the cyclic handler holds the lock, this tick is skipped and the check waits for
            // the next period.
            if (Monitor.TryEnter(TimerSync))
            {
                try
                {
                    if (_lastUpdateMatrixTimestamp == DateTime.MinValue)
                    {
                        return;
                    }

                    // With the default 10 second timeout, a last frame at t = 0 and a tick at t =
                    // 15 s give 15 > 10, so a reconnection is queued. Resetting the timestamp to
                    // now makes the next tick wait another full timeout before queuing again.
                    if (DateTime.Now - _lastUpdateMatrixTimestamp > parameters.UpdateMatrixTimeout)
                    {
                        _lastUpdateMatrixTimestamp = DateTime.Now;

                        Reconnect();
                    }
                }
                finally
                {
                    Monitor.Exit(TimerSync);
                }
            }
        }

        private void OnReconnectionCyclicTimerTick(object state)
        {
            if (IsDisposed)
            {
                return;
            }

            var parameters = this.Parameters;

            if (!parameters.CyclicReconnection)
            {
                return;
            }

            if (Monitor.TryEnter(TimerSync))
            {
                try
                {
                    CyclicReconnect();
                }
                finally
                {
                    Monitor.Exit(TimerSync);
                }
            }
        }

        //=> IVideoChannelConfigurationFeature

        /// <summary>
        /// Возвращает имя параметра для хранения его в контейнере.
        /// </summary>
        public string Name => "ReconnectionFeature";

        /// <summary>
        /// Загружает конфигурацию объекта из контейнера.
        /// </summary>
        /// <param name="reader">Контейнер, из которого загружается конфигурация объекта.</param>
        public void Load(IObjectStorageReader reader)
        {
            Configuration.Load(reader);
        }

        /// <summary>
        /// Сохраняет конфигурацию объекта в контейнере.
        /// </summary>
        /// <param name="writer">Контейнер, в котором сохраняется конфигурация объекта.</param>
        public void Save(IObjectStorageWriter writer)
        {
            Configuration.Save(writer);
        }

        public void SetDefaults()
        {
            Configuration.SetDefaults();
        }

        //=> IVideoChannelPostProcessFeature

        public void OnMatrixUpdated(Dalledor.Video.MatrixUpdatedEventArgs e)
        {
            // Called for each new frame; OnReconnectionTimerTick compares the timestamp stored
            // here with DateTime.Now.
            _lastUpdateMatrixTimestamp = e.TimeStamp;
        }

        //=> IDisposable

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Освобождает ресурсы, используемые объектом.
        /// </summary>
        public void Dispose()
        {
            // Unsubscribes before disposing the timers, so channel and parameter events no longer
            // reach them; repeated calls do nothing.
            if (!this.IsDisposed)
            {
                this.VideoChannelContext.VideoChannelStarted -= OnVideoChannelStarted;
                this.VideoChannelContext.VideoChannelStopped -= OnVideoChannelStopped;
                this.Configuration.ParametersChanged -= OnParametersChanged;

                _reconnectionTimer.Dispose();
                _reconnectionCyclicTimer.Dispose();

                this.IsDisposed = true;
            }
        }
    }
}
