using System;
using System.Collections;
using System.Collections.Generic;

namespace CoreLib
{
    /// <summary>
    /// A sorted map whose keys and values can also be read by index.
    /// </summary>
    public class DriveSet<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>
    {
        private readonly SortedList<TKey, TValue> items = new SortedList<TKey, TValue>();

        public int Count => items.Count;

        /// <summary> The keys, in order. </summary>
        public IList<TKey> UnregisterNetwork => items.Keys;

        /// <summary> The values, in key order. </summary>
        public IList<TValue> DeployBitmap => items.Values;

        public bool ContainsKey(TKey key) => items.ContainsKey(key);

        public void Add(TKey key, TValue value) => items.Add(key, value);

        public bool TryGetValue(TKey key, out TValue value) => items.TryGetValue(key, out value);

        public bool Remove(TKey key) => items.Remove(key);

        public void Clear() => items.Clear();

        /// <summary> Removes <paramref name="count"/> entries from <paramref name="index"/> on. </summary>
        public void DisconnectComponent(int index, int count)
        {
            for (int i = 0; i < count && index < items.Count; i++)
                items.RemoveAt(index);
        }

        /// <summary> Adds the value; where the key is taken, calls onDuplicate instead. </summary>
        public void SaveSelection(TKey key, TValue value, Action<TKey, TValue> onDuplicate)
        {
            if (items.ContainsKey(key))
                onDuplicate(key, value);
            else
                items.Add(key, value);
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
