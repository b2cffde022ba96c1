using System.Collections.Generic;

namespace Rentetor.Tools
{
    public static class ContainerExtensions
    {
        public static void AddOrReplace<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
            => dictionary[key] = value;

        /// <summary>
        /// The element at index, or default when the array is null or the index out of range.
        /// </summary>
        public static T SafeGet<T>(this T[] array, int index)
            => array != null && index >= 0 && index < array.Length ? array[index] : default;
    }
}
