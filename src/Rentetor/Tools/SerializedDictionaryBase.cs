using System;
using System.Collections.Generic;
using UnityEngine;

namespace Rentetor.Tools
{
    /// <summary>
    /// A dictionary serialized as a list of pairs. The list is rebuilt from the entries before
    /// serialization and the entries from the list after deserialization; with duplicate keys
    /// in the list, the last pair wins.
    /// </summary>
    [Serializable]
    public abstract class SerializedDictionaryBase<TKey, TValue, TPair> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
        where TPair : IPair<TKey, TValue>
    {
        [SerializeField]
        private List<TPair> _pairs;

        protected SerializedDictionaryBase() { }

        protected SerializedDictionaryBase(IDictionary<TKey, TValue> dictionary) : base(dictionary) { }

        protected SerializedDictionaryBase(IEqualityComparer<TKey> comparer) : base(comparer) { }

        protected SerializedDictionaryBase(int capacity) : base(capacity) { }

        protected SerializedDictionaryBase(IEnumerable<(TKey, TValue)> enumerable) => AddAll(enumerable);

        protected SerializedDictionaryBase(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) : base(dictionary, comparer) { }

        protected SerializedDictionaryBase(int capacity, IEqualityComparer<TKey> comparer) : base(capacity, comparer) { }

        protected SerializedDictionaryBase(IEnumerable<(TKey, TValue)> enumerable, IEqualityComparer<TKey> comparer) : base(comparer) => AddAll(enumerable);

        /// <summary>
        /// Builds the serialized pair of one entry.
        /// </summary>
        protected abstract TPair ConstructPair(TKey key, TValue value);

        public void OnBeforeSerialize()
        {
            _pairs ??= new List<TPair>(Count);
            _pairs.Clear();
            foreach (var entry in this)
            {
                _pairs.Add(ConstructPair(entry.Key, entry.Value));
            }
        }

        public void OnAfterDeserialize()
        {
            Clear();
            if (_pairs == null) return;
            foreach (var pair in _pairs)
            {
                this[pair.Key] = pair.Value;
            }
        }

        private void AddAll(IEnumerable<(TKey, TValue)> enumerable)
        {
            foreach (var (key, value) in enumerable)
            {
                this[key] = value;
            }
        }
    }
}
