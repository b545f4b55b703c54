using System;
using System.Collections.Generic;
using Dalledor;
using Dalledor.Diagnostics.Logs;
using Dalledor.Verify;

namespace Recar2
{
    /// <summary>
    /// Класс обрабатывает события <tag>T</tag> в соответствии с ограничением на max количество одновременных обработчиков.
    /// Если лимит обработчиков превышен, то события ставятся в очередь на обработку.
    /// Так же можно задать ограничение максимума хранимых событий в очереди, превышение этого лимита приведет к отказу на добавление.
    /// </summary>
    /// <typeparam name="T">Тип аргумента(неизменяемый) события.</typeparam>
    internal class LimitedConcurrencyEventQueue<T> : IDisposable
    {
        /// <summary>
        /// Taken once per closed generic type, so every queue for the same T writes to one log.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLog(typeof (LimitedConcurrencyEventQueue<T>));
        private readonly Action<T> _invokeEvent;
        private readonly object _syncRoot;
        private readonly Queue<T> _queue;
        private readonly int _maxCapacity;
        private readonly int _maxConcurrency;
        /// <summary>
        /// Handlers started and not yet completed. Changed only under _syncRoot and never above
        /// _maxConcurrency; while the queue is non-empty it equals _maxConcurrency.
        /// </summary>
        private int _executingMethodsCount;
        private volatile bool _isDisposed;

        /// <summary>
        /// Инициализирует новый экземпляр класса <see cref="LimitedConcurrencyEventQueue{T}" />.
        /// </summary>
        /// <param name="invokeEvent">Метод-обработчик события.</param>
        /// <param name="maxCapacity">Максимальное кол-во событий хранимых в очереди.</param>
        /// <param name="maxConcurrency">Максимальное кол-во событий обрабатываемы одновременно.</param>
        public LimitedConcurrencyEventQueue(Action<T> invokeEvent, int maxCapacity, int maxConcurrency = 1)
        {
            Argument.IsNotNull(invokeEvent, "invokeEvent");
            Argument.IsNotNegative(maxCapacity, "maxCapacity");
            Argument.IsPositive(maxConcurrency, "maxConcurrency");
            _invokeEvent = invokeEvent;
            _maxCapacity = maxCapacity;
            _maxConcurrency = maxConcurrency;
            // Zero capacity is allowed: then nothing is ever queued and every event arriving while
            // all slots are busy is refused.
            _queue = new Queue<T>(maxCapacity);
            _syncRoot = new object();
        }

        /// <summary>
        /// Пытается добавить событие в очередь для обработки.
        /// </summary>
        /// <param name="eventArgs">Аргумент события. Замечание: изменение аргумента может вызвать ошибки в логике класса.</param>
        /// <param name="argPriority">Параметр с которым будет вызван метод-обработчик события. Используется для выбора приоритета буферизации.</param>
        /// <returns>true - если добавление прошло успешно; false - иначе.</returns>
        public bool TryAddEvent(T eventArgs, EventArgPriority argPriority)
        {
            lock (_syncRoot)
            {
                if (IsDisposed)
                    return false;
                // A free slot starts the handler at once. The queue is non-empty only when all
                // slots are busy, so events still start in the order accepted.
                if (_executingMethodsCount < _maxConcurrency)
                {
                    _executingMethodsCount++;
                    Execute(eventArgs);
                }
                else
                {
                    if (_queue.Count >= _maxCapacity)
                        return false;
                    // Low priority may use only 70% of the queue. With capacity 35, (int)(0.7*35)
                    // is 24, so a Low event is refused once 25 events wait.
                    if (argPriority == EventArgPriority.Low && _queue.Count > (int) (0.7*_maxCapacity))
                        return false;
                    _queue.Enqueue(eventArgs);
                }
            }
            return true;
        }

        /// <summary>
        /// Выполняет обработчик события: если BeginInvoke возвращает ошибку то событие пропускается.
        /// </summary>
        private void Execute(T eventArgs)
        {
            // BeginInvoke returns at once and the handler runs on a pool thread, so the caller's
            // lock is not held while it runs.
            _invokeEvent.BeginInvoke(eventArgs, OnCompleted, null);
        }

        /// <summary>
        /// Принимает завершение обработчика, далее запускает очередной обработчик из очереди.
        /// </summary>
        private void OnCompleted(IAsyncResult ar)
        {
            try
            {
                // A failing handler is logged and its slot is still passed on below, so one error
                // does not stall the queue.
                _invokeEvent.EndInvoke(ar);
            }
            catch (Exception ex) when (!ex.IsCritical())
            {
                Log.Error("LimitedConcurrencyEventQueue: failed to process handler.", ex);
            }
            lock (_syncRoot)
            {
                if (IsDisposed)
                {
                    _executingMethodsCount--;
                    return;
                }
                if (_queue.Count == 0)
                {
                    _executingMethodsCount--;
                    return;
                }
                // The slot passes straight to the next queued event, so the count stays unchanged.
                Execute(_queue.Dequeue());
            }
        }

        /// <summary>
        /// Возвращает значение, указывающее, что объект был освобожден.
        /// </summary>
        /// <value><see langword="True" /> чтобы объект был освобожден; <see langword="false" /> иначе.</value>
        public bool IsDisposed
        {
            get { return _isDisposed; }
            private set { _isDisposed = value; }
        }

        /// <summary>
        /// Очищает очередь.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed) return;
            lock (_syncRoot)
            {
                _queue.Clear();
                // Set under the lock, so TryAddEvent cannot enqueue after Clear. Running handlers
                // are not waited for; they release their slots in OnCompleted.
                IsDisposed = true;
            }
        }     
    }
}
