using System.Collections.Generic;

namespace Belvador.Framework.Settings
{
    /// <summary>
    /// Values of mixed types under one key type. The type is not part of the key: reading a key
    /// with a type other than the one it was added with throws InvalidCastException.
    /// </summary>
    internal class TypedValuesDictionary<TKey>
    {
        private readonly Dictionary<TKey, object> _items;

        public TypedValuesDictionary(IEqualityComparer<TKey> comparer)
        {
            _items = new Dictionary<TKey, object>(comparer);
        }

        /// <summary>
        /// An independent copy: later additions to either one do not show in the other.
        /// </summary>
        public TypedValuesDictionary(TypedValuesDictionary<TKey> source, IEqualityComparer<TKey> comparer)
        {
            _items = new Dictionary<TKey, object>(source._items, comparer);
        }

        /// <summary>
        /// Adding a key again replaces its value.
        /// </summary>
        public void AddItem<T>(TKey key, T value)
        {
            _items[key] = value;
        }

        public bool TryGetValue<T>(TKey key, out T value)
        {
            if (_items.TryGetValue(key, out var item))
            {
                value = (T)item;
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
