/*
 * Checks that the queue keeps at most three frames per channel, dropping the oldest, and that Peek
 * returns the earliest kept frame created after a given time.
 */
using System;
using Dalledor.Imaging;
using Xunit;

namespace Recar2.Tests
{
    public class QueuePriorFrameTests
    {
        [Fact]
        public void QueueKeepsTheNewestFramesPerChannel()
        {
            var start = new DateTime(2026, 1, 1, 12, 0, 0);
            var queue = new QueuePriorFrame(3);
            for (var i = 0; i < 5; i++)
                queue.Enqueue(new QueueFrameInfo(new Matrix(), start.AddSeconds(i), 1));
            queue.Enqueue(new QueueFrameInfo(new Matrix(), start, 2));

            Assert.Equal(3, queue.Count(1));
            Assert.Equal(1, queue.Count(2));
            Assert.Equal(start.AddSeconds(2), queue.Peek(1, DateTime.MinValue).Created);
            Assert.Equal(start.AddSeconds(4), queue.Peek(1, start.AddSeconds(3)).Created);
            // No frame on channel 1 is newer than the last one, so Peek gives null.
            Assert.Null(queue.Peek(1, start.AddSeconds(4)));
        }
    }
}
