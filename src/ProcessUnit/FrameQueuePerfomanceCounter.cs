/*
 * Counts frames added to a queue, and those flagged as overflow, both in total and within a
 * window. Each time the window exceeds LastCount frames, Fps is recomputed from the frames'
 * creation timestamps and the window counters reset.
 */
using System;

namespace Recar2.ProcessUnit
{
    internal sealed class FrameQueuePerfomanceCounter
    {
        private const long TicksPerSecond = TimeSpan.TicksPerSecond;

        private long _lastTime;
        public ulong LastCount { get; set; } = 100;
        public ulong Added { get; private set; }

        public ulong Missing { get; private set; }

        public ulong LastAdded { get; private set; }

        public ulong LastMissing { get; private set; }

        public double Fps { get; private set; }

        public void Enqueue(bool overflow, DateTime created)
        {
            // LastAdded is checked before it is incremented. With LastCount 100, the 102nd call
            // sees LastAdded 101. If those frames spanned 5,000,000 ticks (half a second), Fps
            // becomes 10,000,000 * 101 / 5,000,000 = 202.
            if (LastAdded > LastCount)
            {
                var time = created.Ticks;
                var delta = time - _lastTime;
                // A zero time span gives 0 instead of dividing by zero.
                Fps = delta == 0 ? 0.0 : (double)(TicksPerSecond * LastAdded) / delta;
                _lastTime = time;
                LastAdded = LastMissing = 0;
            }
            if (overflow)
            {
                ++Missing;
                ++LastMissing;
            }
            ++Added;
            ++LastAdded;
        }
    }
}
