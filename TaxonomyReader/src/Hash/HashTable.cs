using System;
using System.Collections.Generic;

namespace TaxonomyReader.Hash
{
    /// <summary>
    /// Представляет хэш-таблицу
    /// </summary>
    /// <typeparam name="TKey">Тип ключа</typeparam>
    /// <typeparam name="TValue">Тип значения</typeparam>
    public class HashTable<TKey, TValue>
    {
        /// <summary>
        /// The table grows once Count reaches capacity × fill factor + 1.
        /// </summary>
        private const Double DEFAULT_FILL_FACTOR = 0.75;
        private const Double DEFAULT_MULTIPLE = 2.0;
        private const Int32 DEFAULT_CAPACITY = 4;

        private readonly Double _fillFactor;
        private readonly Double _multiple;
        private Int32 _maxItemsAtCurrentSize;
        private Int32 _count;

        private HashTableArray<TKey, TValue> _array;

        #region Constructors

        /// <summary>
        /// Sets initial parameters of the HashTable.
        /// </summary>
        public HashTable() : this(DEFAULT_CAPACITY, DEFAULT_FILL_FACTOR, DEFAULT_MULTIPLE) { }

        /// <summary>
        /// Sets initial parameters of the HashTable.
        /// </summary>
        /// <param name="capacity">HashTable capacity.</param>
        public HashTable(int capacity) : this(capacity, DEFAULT_FILL_FACTOR, DEFAULT_CAPACITY) { }

        /// <summary>
        /// Sets initial parameters of the HashTable.
        /// </summary>
        /// <param name="capacity">HashTable capacity.</param>
        /// <param name="fillFactor">The user given factor for the hash table creation - the factor has to be between 0 and 1.</param>
        public HashTable(int capacity, double fillFactor) : this(capacity, fillFactor, DEFAULT_MULTIPLE) { }

        /// <summary>
        /// Sets initial parameters of the HashTable.
        /// </summary>
        /// <param name="capacity">HashTable capacity.</param>
        /// <param name="fillFactor">The user given factor for the hash table creation - the factor has to be between 0 and 1.</param>
        /// <param name="multiple">Growth factor applied to the capacity when the table is full.</param>
        public HashTable(int capacity, double fillFactor, double multiple)
        {
            if (capacity <= 0)
            {
                throw new ArgumentException("Значение длины должено быть больше нуля", "capacity");
            }
            if (fillFactor <= 0 || fillFactor > 1)
            {
                throw new ArgumentException("Значение коэффициента заполнения должено быть больше 0 и не превышать 1", "fillFactor");
            }
            if (multiple < 0)
            {
                throw new ArgumentException("Значение коэффициента увеличения заполнения должено быть больше 0", "multiple");
            }
            _fillFactor = fillFactor;
            _multiple = multiple;
            _array = new HashTableArray<TKey, TValue>(capacity);
            // Example: capacity 4 with factor 0.75 gives a limit of 4, so the fifth Add triggers
            // growth.
            _maxItemsAtCurrentSize = (Int32)(capacity * _fillFactor) + 1;
        }
        #endregion

        #region Variables
        /// <summary>
        /// Guards Add, Update, Clear and Remove. The read methods do not take this lock.
        /// </summary>
        private object lockObject = new object();
        #endregion


        #region Properties
        /// <summary>
        /// Количество элементов в массиве
        /// </summary>
        public Int32 Count { get { return _count; } }

        #endregion

        #region Methods

        /// <summary>
        /// Добавление новой пары ключ-значение
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="value">Значение</param>
        public void Add(TKey key, TValue value)
        {
            lock (lockObject)
            {
                // The growth check runs before the insert. Example: capacity 4 with multiple 2.0
                // grows to 8, and the new limit is (int)(8 × 0.75) + 1 = 7.
                if (_count >= _maxItemsAtCurrentSize)
                {
                    //Increase the size of the hash table array to store more values
                    var newArray = new HashTableArray<TKey, TValue>(Convert.ToInt32(System.Math.Round(_array.Capacity * _multiple, 0)));
                    //Add current items (copy)
                    foreach (HashTableItemPair<TKey, TValue> item in _array.Items)
                    {
                        // Items are re-added so that each one lands in its bucket for the new
                        // capacity.
                        newArray.Add(item.Key, item.Value);
                    }

                    //At this point the "old array" has no references reset to new hash table array - then the garbage collector will clear the "old array"
                    _array = newArray;
                    _maxItemsAtCurrentSize = (Int32)(_array.Capacity * _fillFactor) + 1; // Extends based on capacity and desired fill percentage
                }

                // Count rises on every Add; what happens with a duplicate key depends on
                // HashTableArray.Add.
                _array.Add(key, value);
                ++_count;
            }
        }

        /// <summary>
        /// Обновление пары ключ-значение
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <param name="value">Значение</param>
        public void Update(TKey key, TValue value)
        {
            // Count does not change on update.
            lock (lockObject)
            {
                _array.Update(key, value);
            }
        }

        /// <summary>
        /// Удаляет все пары ключ-значение
        /// </summary>
        public void Clear()
        {
            lock (lockObject)
            {
                _array.Clear();
                _count = 0;
            }
        }

        /// <summary>
        /// Удаление пары ключ-значение
        /// </summary>
        /// <param name="key">Ключ</param>
        public Boolean Remove(TKey key)
        {
            Boolean result = false;
            lock (lockObject)
            {
                // Count drops only when a key was actually removed.
                result = _array.Remove(key);
                if (result)
                {
                    --_count;
                }
            }
            return result;
        }

        /// <summary>
        /// Выполняет поиск по ключу
        /// </summary>
        /// <param name="key">Искомый ключ</param>
        /// <param name="value">Найденное значение</param>
        /// <returns>True - если ключ был найден. False - если ключ не был найден</returns>
        public Boolean TryGetValue(TKey key, out TValue value)
        {
            return _array.TryGetValue(key, out value);
        }

        /// <summary>
        /// Проверяет наличие ключа в таблице.
        /// </summary>
        /// <param name="key">Ключ</param>
        /// <returns>True - если ключ содержится в таблице. False - если ключ не найден в таблице</returns>
        public Boolean ContainsKey(TKey key)
        {
            // Linear scan over all items rather than a hashed lookup. Stored keys are
            // dereferenced, so none may be null.
            Boolean result = false;
            foreach (HashTableItemPair<TKey, TValue> item in _array.Items)
            {
                if (item.Key.Equals(key))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        /// <summary>
        /// Проверяет наличие указанного значения в таблице
        /// </summary> 
        /// <param name="value">Значение</param>
        /// <returns>True - если значение содержится в таблице. False - если значение не найдено в таблице</returns>
        public Boolean ContainsValue(TValue value)
        {
            // Linear scan; stored values are dereferenced, so none may be null.
            Boolean result = false;
            foreach (HashTableItemPair<TKey, TValue> item in _array.Items)
            {
                if (item.Value.Equals(value))
                {
                    result = true;
                    break;
                }
            }
            return result;
        }

        #endregion

        #region ...
        /// <summary>
        /// You can use this method to enumerate the pairs in the hash table
        /// </summary>
        /// <returns>An enumerator used in a foreach loop through all elements of the internal array</returns>
        public IEnumerator<HashTableItemPair<TKey, TValue>> GetEnumerator()
        {
            // The iterator body runs on the first MoveNext, so it captures the array current at
            // that point. A later resize does not change what this enumeration walks.
            System.Collections.Generic.IEnumerator<HashTableItemPair<TKey, TValue>> it = _array.Items.GetEnumerator();
            while( it.MoveNext( ) )
            {
                yield return it.Current;
            }
        }

        #endregion
    }
}
