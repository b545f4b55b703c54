/*
 * Fixed-size ring buffer of frames guarded by one lock; writing into a full buffer drops the
 * oldest frame instead of failing. _begin is the next write slot, _end the oldest unread slot, and
 * _count the number of frames held. Slot objects are created once and then refilled through
 * SetData. A dequeued FrameInfo is the slot itself, so a later enqueue that wraps onto that slot
 * overwrites its data.
 */
using System;
using Dalledor;
using Verify = Dalledor.Verify;
using Dalledor.Imaging;
using Recar2.Algorithms;

namespace Recar2
{
	/// <summary>
	/// кольцевая очередь кадров видеопотока
	/// </summary>
	internal sealed class FrameQueue
	{
		public FrameQueue(int capacity)
		{
			Verify.Argument.IsNotNegative(capacity, "capacity");
			_capacity = capacity;
			_queue = new FrameInfo[capacity];
			Clear();
		}

		private readonly object _sync = new object();

		public int Count
		{
			get
			{
				lock(_sync)
				{
					return _count;
				}
			}
		}

		public int Capacity
		{
			get
			{
				return _capacity;
			}

			// Resizing copies frames oldest first, from _end to the end of the array and then from
			// 0 up to _end, and rebases them at index 0. When shrinking, the oldest frames are
			// kept: a full queue of 4 shrunk to 2 keeps its two oldest frames and discards the two
			// newer ones.
			set
			{
				Verify.Argument.IsNotNegative(value, "value");
				lock(_sync)
				{
					if(value != _capacity)
					{
						FrameInfo[] newQueue = new FrameInfo[value];
						int len = _capacity - _end;
						if(len > value)
						{
							len = value;
						}
						if(len > 0)
						{
							Array.Copy(_queue, _end, newQueue, 0, len);
						}
						if(_end > 0)
						{
							int len2 = len;
							len = _end;
							if(len > (value - len2))
							{
								len = value - len2;
							}
							if(len > 0)
							{
								Array.Copy(_queue, 0, newQueue, len2, len);
							}
						}
						if(_count > value)
						{
							_count = value;
						}
						_begin = value == 0 ? 0 : _count % value;
						_end = 0;
						_queue = newQueue;
						_capacity = value;
					}
				}
			}
		}

		public void Clear()
		{
			lock(_sync)
			{
				_begin = 0;
				_end = 0;
				_count = 0;
			}
		}

		public bool Enqueue(FrameInfo frameInfo)
		{
			Verify.Argument.IsNotNull(frameInfo, "frameInfo");
			return Enqueue(frameInfo.GrayMatrix, frameInfo.ColorMatrix, frameInfo.TimeStamp);
		}

		public bool Enqueue(IImageMatrix matrix, DateTime created)
		{
			ColorMatrix color = null;
			Matrix gray = null;
			var colorInput = matrix as ColorMatrix;
			if(colorInput != null)
			{
				color = colorInput;
			}
			else
			{
				// Anything that is not a ColorMatrix goes through the Matrix cast, so a null input
				// becomes a frame with neither matrix set.
				gray = (Matrix)matrix;
			}
			return Enqueue(gray, color, created);
		}

		public bool Enqueue(Matrix matrix, ColorMatrix colorMatrix, DateTime created)
		{
			bool overrun = false;
			lock(_sync)
			{
				// Equal indices with a non-zero count mean the buffer is full. The read index
				// skips the oldest frame, that slot is overwritten, and the call returns true to
				// report the loss.
				if(_begin == _end && _count != 0)
				{
					_end = (_end + 1) % _queue.Length;
					_count--;
					overrun = true;
				}
				var val = _queue[_begin];
				if(val == null)
				{
					val = new FrameInfo();
					_queue[_begin] = val;
				}
				val.SetData(matrix, colorMatrix, created, null);
				_begin = (_begin + 1) % _queue.Length;
				_count++;
			}
			return overrun;
		}

		public FrameInfo TryDequeue()
		{
			lock(_sync)
			{
				// An empty queue yields null rather than an exception.
				if(_count == 0)
				{
					return null;
				}
				else
				{
					var ret = _queue[_end];
					_end = (_end + 1) % _queue.Length;
					_count--;
					return ret;
				}
			}
		}

		private FrameInfo[] _queue;
		private int _begin;
		private int _end;
		private int _count;
		private int _capacity;
	}
}
