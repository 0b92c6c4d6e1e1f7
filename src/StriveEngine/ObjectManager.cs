using System.Collections.Generic;

namespace StriveEngine
{
    /// <summary>
    /// Thread-safe map of objects by key.
    /// </summary>
    internal class ObjectManager<TKey, TValue>
    {
        private Dictionary<TKey, TValue> objects = new Dictionary<TKey, TValue>();
        private object locker = new object();

        /// <summary>
        /// Adds the object, replacing one already held under the same key.
        /// </summary>
        public void Add(TKey key, TValue obj)
        {
            lock (locker)
            {
                objects[key] = obj;
            }
        }

        /// <summary>
        /// Removes the object of the key; false when there was none.
        /// </summary>
        public bool Remove(TKey key)
        {
            lock (locker)
            {
                return objects.Remove(key);
            }
        }

        /// <summary>
        /// Gets the object of the key, or the default value when there is none.
        /// </summary>
        public TValue Get(TKey key)
        {
            lock (locker)
            {
                TValue obj;
                objects.TryGetValue(key, out obj);
                return obj;
            }
        }

        public bool Contains(TKey key)
        {
            lock (locker)
            {
                return objects.ContainsKey(key);
            }
        }

        public List<TKey> GetKeyList()
        {
            lock (locker)
            {
                return new List<TKey>(objects.Keys);
            }
        }

        public List<TValue> GetAll()
        {
            lock (locker)
            {
                return new List<TValue>(objects.Values);
            }
        }

        public void Clear()
        {
            lock (locker)
            {
                objects.Clear();
            }
        }

        public int Count
        {
            get
            {
                lock (locker)
                {
                    return objects.Count;
                }
            }
        }
    }
}
