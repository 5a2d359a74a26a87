using System.Collections.Generic;

namespace Seldelio.ZENDAVIK.Support.Collections
{
    /// <summary>
    /// A thread-safe first-in first-out queue that holds at most MaxSize items: enqueuing into a
    /// full queue drops the oldest item.
    /// </summary>
    public class FixedSizeQueue<T> where T : class
    {
        private readonly Queue<T> queue = new Queue<T>();
        private readonly object queueLock = new object();

        /// <summary>
        /// The most items the queue holds.
        /// </summary>
        public int MaxSize { get; set; } = int.MaxValue;

        /// <summary>
        /// The number of items queued.
        /// </summary>
        public int Count
        {
            get { lock (queueLock) { return queue.Count; } }
        }

        /// <summary>
        /// Adds an item, dropping the oldest while the queue is over MaxSize.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (queueLock)
            {
                queue.Enqueue(item);
                while (queue.Count > MaxSize)
                {
                    queue.Dequeue();
                }
            }
        }

        /// <summary>
        /// Takes the oldest item, or null when the queue is empty.
        /// </summary>
        public T Dequeue()
        {
            lock (queueLock)
            {
                return queue.Count > 0 ? queue.Dequeue() : null;
            }
        }

        /// <summary>
        /// Empties the queue.
        /// </summary>
        public void Clear()
        {
            lock (queueLock)
            {
                queue.Clear();
            }
        }
    }
}
