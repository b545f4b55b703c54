/*
 * Polls an IDongleChecker on a background thread at a fixed interval, one second by default. It
 * raises DongleInserted or DongleRemoved only when the presence state changes, and those events
 * are raised on the polling thread. The constructor subscribes the given handlers before starting
 * the thread, so they receive the first change. Dispose signals the exit event, waits up to a
 * second for the thread and then disposes the event.
 */
using System;
using System.Threading;
using Dalledor.Diagnostics.Logs;
using Dalledor.Verify;

namespace Recar2.Protection
{
    internal sealed class DongleCheckerThread : IDisposable
    {
        private static readonly ILog Log = LogManager.GetLog(typeof(DongleCheckerThread));
        private readonly IDongleChecker _dongleChecker;
        private readonly TimeSpan _checkInterval;
        private readonly Thread _thread;
        private readonly ManualResetEvent _evtExit;
        private int _isDisposed;

        public event EventHandler DongleInserted;

        public event EventHandler DongleRemoved;

        private void OnDongleInserted()
        {
            DongleInserted?.Invoke(this, EventArgs.Empty);
        }

        private void OnDongleRemoved()
        {
            DongleRemoved?.Invoke(this, EventArgs.Empty);
        }

        public DongleCheckerThread(IDongleChecker dongleChecker, TimeSpan checkInterval, EventHandler onInserted, EventHandler onRemoved)
        {
            Argument.IsNotNull(dongleChecker, nameof(dongleChecker));
            // The interval is used as the wait timeout between polls, so it must be positive.
            Argument.IsPositive(checkInterval.Ticks, nameof(checkInterval));

            _dongleChecker = dongleChecker;
            _checkInterval = checkInterval;
            _evtExit = new ManualResetEvent(false);
            if (onInserted != null)
            {
                DongleInserted += onInserted;
            }
            if (onRemoved != null)
            {
                DongleRemoved += onRemoved;
            }
            // A background thread does not keep the process alive if Dispose is never called.
            _thread = new Thread(ThreadProc) { IsBackground = true };
            _thread.Start();
        }

        public DongleCheckerThread(IDongleChecker dongleChecker, EventHandler onInserted, EventHandler onRemoved)
            :this(dongleChecker, TimeSpan.FromSeconds(1), onInserted, onRemoved)
        {
        }

        private void ThreadProc()
        {
            try
            {
                // Presence is assumed at start. A dongle already in place therefore raises
                // nothing, while a missing one raises DongleRemoved after the first interval.
                var isPresent = true;
                // WaitOne returns true once Dispose sets the event, which ends the loop. A timeout
                // means it is time to poll again.
                while (!_evtExit.WaitOne(_checkInterval))
                {
                    bool isPresentNew;
                    try
                    {
                        isPresentNew = _dongleChecker.IsPresent;
                    }
                    catch
                    {
                        // A checker that throws is treated as absent, so an error can raise
                        // DongleRemoved.
                        isPresentNew = false;
                    }
                    if (isPresentNew != isPresent)
                    {
                        isPresent = isPresentNew;
                        if (isPresentNew)
                        {
                            OnDongleInserted();
                        }
                        else
                        {
                            OnDongleRemoved();
                        }
                    }
                }
            }
            catch
            {
                // ignore all exceptions
            }
        }

        public void Dispose()
        {
            // Exchange makes the body run only once, even when Dispose is called repeatedly or
            // from several threads.
            if (Interlocked.Exchange(ref _isDisposed, 1) == 0)
            {
                _evtExit.Set();
                // If the thread has not ended within one second, Abort is attempted and any
                // exception from it is ignored.
                if (!_thread.Join(1000))
                {
                    try
                    {
                        _thread.Abort();
                    }
                    catch
                    {
                    }
                }
                _evtExit.Dispose();
            }
        }
    }
}
