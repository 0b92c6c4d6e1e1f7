/*
 * Passes items through a bounded CircleQueue to one handler in queue order, and Initialize must
 * run before Enqueue or Full. Each Enqueue tries to drain the queue on the calling thread, and the
 * working flag lets only one caller drain at a time.
 */
using System.Threading;

namespace StriveEngine
{
    internal class AsynOrderedExecutor<T>
    {
        CircleQueue<T> queue;
        CbDelegate<T> handlerPointer;
        private volatile bool working = false;
        private object lockObj = new object();

        public AsynOrderedExecutor()
        {
        }

        public void Initialize(int maxSize, CbDelegate<T> pointer)
        {
            queue = new CircleQueue<T>(maxSize);
            handlerPointer = pointer;
        }

        public bool Working
        {
            get { return working; }
        }

        /// <summary>
        /// Polls every 5 ms with no timeout until draining frees a slot.
        /// </summary>
        public void WaitOnFull()
        {
            while (queue.Full)
                Thread.Sleep(5);
        }

        public bool Full
        {
            get { return queue.Full; }
        }

        public void Enqueue(T obj)
        {
            queue.Enqueue(obj);

            Work();
        }

        private void Work()
        {
            // This unlocked check is only a fast exit; the flag is checked again under the lock so
            // two callers cannot both start draining.
            if (working || queue.Count == 0)
                return;

            T item;

            lock (lockObj)
            {
                if (working)
                    return;

                working = true;
            }

            try
            {
                while (queue.Count > 0)
                {
                    item = queue.Dequeue();

                    handlerPointer(item);
                }
            }
            finally
            {
                working = false;
            }

            // Retries because an item enqueued after the last Count check, but before the flag
            // cleared, would otherwise wait for the next Enqueue.
            Work();
        }
    }
}
