using System;
using System.Threading;

namespace Recar2
{
    /// <summary>
    /// Подсчитывает количество кадров в секунду.
    /// </summary>
    public sealed class FpsCounter : IDisposable
    {
        /// <summary>
        /// Incremented by frame producers and swapped to zero by the timer callback, so every
        /// access goes through Interlocked.
        /// </summary>
        private Timer _timer;
        private int _counter;
        private int _value;

        /// <summary>
        /// Происходит при изменении количества кадров в секунду.
        /// </summary>
        public event EventHandler ValueChanged;

        /// <summary>
        /// Создает экземпляр класса <see cref="FpsCounter"/>.
        /// </summary>
        public FpsCounter()
        {
            var interval = TimeSpan.FromSeconds(1);

            // The first tick comes one second after construction and then every second. Value
            // stays 0 until that first tick.
            _timer = new Timer(OnTimerTick, state: null, dueTime: interval, period: interval);
        }

        /// <summary>
        /// Возвращает количество кадров в секунду.
        /// </summary>
        public int Value
        {
            get { return Volatile.Read(ref _value); }
            private set
            {
                // ValueChanged is raised only when the value differs from the previous one, and it
                // runs on the timer's thread-pool thread.
                if (Interlocked.Exchange(ref _value, value) != value)
                {
                    this.ValueChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        private void OnTimerTick(object state)
        {
            // Reads and resets the counter in one atomic step. An Increment racing with the tick
            // is counted in the next second instead of being lost.
            this.Value = Interlocked.Exchange(ref _counter, 0);
        }

        /// <summary>
        /// Увеличивает количество кадров в секунду.
        /// </summary>
        public void Increment()
        {
            Interlocked.Increment(ref _counter);
        }

        /// <summary>
        /// Высвобождает ресурсы используемы классом.
        /// </summary>
        public void Dispose()
        {
            // Swapping to null makes repeated Dispose calls harmless.
            Interlocked
                .Exchange(ref _timer, null)?
                .Dispose();
        }
    }
}
