/*
 * Buffers frames per channel id, holding at most maxSize frames per channel. When a channel
 * overflows, the frame with the earliest Created time is dropped. Peek lets a caller walk a
 * channel's frames in Created order without removing them: each call passes the Created time of
 * the frame returned before. Most members lock the dictionary. Enqueue calls Count and Dequeue
 * while already holding that lock, which works because the lock is re-entrant.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Recar2
{
    /// <summary>
    /// Класс буфера для хранения первичных кадров
    /// </summary>
    public class QueuePriorFrame
    {
        private readonly IDictionary<int, List<QueueFrameInfo>> _list = new Dictionary<int, List<QueueFrameInfo>>();
        private readonly int _maxSize = 25;

        public QueuePriorFrame(int maxSize)
        {
            _maxSize = maxSize;
        }

        /// <summary>
        /// Добавляет в конец очереди
        /// </summary>
        /// <param name="item"></param>
        public void Enqueue(QueueFrameInfo item)
        {
            lock (_list)
            {
                if (!_list.ContainsKey(item.ChannelId))
                    _list.Add(item.ChannelId, new List<QueueFrameInfo>());
                _list[item.ChannelId].Add(item);
                // Only one frame is removed per call, so a channel stays at maxSize once it has
                // filled.
                if (Count(item.ChannelId) > _maxSize)
                    Dequeue(item.ChannelId);
            }
        }

        /// <summary>
        /// Возвращает и удаляет первый объект
        /// </summary>
        private QueueFrameInfo Dequeue(int channelId)
        {
            lock (_list)
            {
                if (_list.Count == 0 || !_list.ContainsKey(channelId) || _list[channelId].Count == 0)
                    return null;
                // The oldest frame is chosen by Created time, not by list position. So frames
                // enqueued out of time order are still evicted by age.
                QueueFrameInfo oldest = _list[channelId][0];
                foreach (QueueFrameInfo frame in _list[channelId])
                {
                    if (oldest.Created > frame.Created)
                        oldest = frame;
                }
                _list[channelId].Remove(oldest);
                return oldest;
            }
        }

        /// <summary>
        /// Возвращает первый объект без его удаления
        /// </summary>
        public QueueFrameInfo Peek(int channelId, DateTime lastPeekedCreated)
        {
            lock (_list)
            {
                if (_list.Count == 0 || !_list.ContainsKey(channelId) || _list[channelId].Count == 0)
                    return null;
                QueueFrameInfo peekedFrameInfo = null;
                // Returns the earliest frame strictly newer than lastPeekedCreated, or null when
                // there is none. Passing DateTime.MinValue starts from the oldest frame.
                foreach (QueueFrameInfo looked in _list[channelId].Where(f => f.Created > lastPeekedCreated))
                {
                    if (peekedFrameInfo == null)
                        peekedFrameInfo = looked;
                    else
                    {
                        if (peekedFrameInfo.Created > looked.Created)
                            peekedFrameInfo = looked;
                    }
                }
                return peekedFrameInfo;
            }
        }

        /// <summary>
        /// Количество элементов в очереди
        /// </summary>
        /// <param name="channelId"></param>
        /// <returns></returns>
        public int Count(int channelId)
        {
            int count = 0;
            lock (_list)
            {
                List<QueueFrameInfo> all;
                if (_list.TryGetValue(channelId, out all))
                    count = all.Count;
            }
            return count;
        }

        /// <summary>
        /// Returns a copy of the keys, so ClearAll can iterate while lists are cleared.
        /// </summary>
        public IList<int> Channels => _list.Keys.ToArray();

        public void Clear(int channelId)
        {
            if (_list.ContainsKey(channelId))
                _list[channelId].Clear();
        }

        /// <summary>
        /// Each channel's list is emptied first and then all channel entries are removed, so Count
        /// afterwards is 0 for every id.
        /// </summary>
        public void ClearAll()
        {
            foreach (var channel in Channels)
            {
                Clear(channel);
            }

            lock (_list)
            {
                _list.Clear();
            }
        }
    }
}
