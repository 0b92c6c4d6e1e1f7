using System;

namespace StriveEngine
{
    /// <summary>
    /// Fixed-size ring queue, safe while one thread enqueues and another dequeues.
    /// </summary>
    internal class CircleQueue<T>
    {
        private T[] items;
        private int head = 0;
        private int count = 0;
        private object locker = new object();

        public CircleQueue(int size)
        {
            items = new T[size];
        }

        public int Count
        {
            get { return count; }
        }

        public bool Full
        {
            get { return count == items.Length; }
        }

        /// <summary>
        /// Adds the item at the tail; a full queue throws InvalidOperationException.
        /// </summary>
        public void Enqueue(T item)
        {
            lock (locker)
            {
                if (count == items.Length)
                    throw new InvalidOperationException("The queue is full.");

                items[(head + count) % items.Length] = item;
                count++;
            }
        }

        /// <summary>
        /// Takes the item at the head; an empty queue throws InvalidOperationException.
        /// </summary>
        public T Dequeue()
        {
            lock (locker)
            {
                if (count == 0)
                    throw new InvalidOperationException("The queue is empty.");

                T item = items[head];
                items[head] = default(T);
                head = (head + 1) % items.Length;
                count--;
                return item;
            }
        }
    }
}
