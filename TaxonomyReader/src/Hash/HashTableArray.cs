using System;
using System.Collections.Generic;
using System.Linq;

namespace TaxonomyReader.Hash
{
    /// <summary>
    /// A key and its value as HashTable stores and enumerates them.
    /// </summary>
    public class HashTableItemPair<TKey, TValue>
    {
        public HashTableItemPair(TKey key, TValue value)
        {
            Key = key;
            Value = value;
        }

        public TKey Key { get; }
        public TValue Value { get; internal set; }
    }

    /// <summary>
    /// The fixed-size bucket array under HashTable: a key goes to the bucket of its hash code
    /// modulo Capacity. HashTable replaces the array with a larger one as it fills.
    /// </summary>
    internal class HashTableArray<TKey, TValue>
    {
        private readonly List<HashTableItemPair<TKey, TValue>>[] _buckets;
        private readonly IEqualityComparer<TKey> _comparer = EqualityComparer<TKey>.Default;

        internal HashTableArray(int capacity)
        {
            _buckets = new List<HashTableItemPair<TKey, TValue>>[capacity];
        }

        internal int Capacity { get { return _buckets.Length; } }

        internal IEnumerable<HashTableItemPair<TKey, TValue>> Items
        {
            get { return _buckets.Where(b => b != null).SelectMany(b => b); }
        }

        /// <summary>
        /// Throws ArgumentException when the key is already there.
        /// </summary>
        internal void Add(TKey key, TValue value)
        {
            if (Find(key) != null)
                throw new ArgumentException("Ключ уже есть в таблице", "key");
            int index = GetIndex(key);
            if (_buckets[index] == null)
                _buckets[index] = new List<HashTableItemPair<TKey, TValue>>();
            _buckets[index].Add(new HashTableItemPair<TKey, TValue>(key, value));
        }

        /// <summary>
        /// Throws KeyNotFoundException when the key is not there.
        /// </summary>
        internal void Update(TKey key, TValue value)
        {
            HashTableItemPair<TKey, TValue> pair = Find(key);
            if (pair == null)
                throw new KeyNotFoundException();
            pair.Value = value;
        }

        internal void Clear()
        {
            Array.Clear(_buckets, 0, _buckets.Length);
        }

        internal bool Remove(TKey key)
        {
            List<HashTableItemPair<TKey, TValue>> bucket = _buckets[GetIndex(key)];
            return bucket != null && bucket.RemoveAll(p => _comparer.Equals(p.Key, key)) > 0;
        }

        internal bool TryGetValue(TKey key, out TValue value)
        {
            HashTableItemPair<TKey, TValue> pair = Find(key);
            value = pair != null ? pair.Value : default(TValue);
            return pair != null;
        }

        private HashTableItemPair<TKey, TValue> Find(TKey key)
        {
            return _buckets[GetIndex(key)]?.Find(p => _comparer.Equals(p.Key, key));
        }

        private int GetIndex(TKey key)
        {
            return (_comparer.GetHashCode(key) & int.MaxValue) % _buckets.Length;
        }
    }
}
