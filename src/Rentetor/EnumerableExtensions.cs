using System.Collections.Generic;

namespace Rentetor
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// True for null or for a sequence without element. Counts are used when available, so
        /// arrays, lists and queues are not enumerated.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this IEnumerable<T> source)
        {
            switch (source)
            {
                case null:
                    return true;
                case ICollection<T> collection:
                    return collection.Count == 0;
                case IReadOnlyCollection<T> collection:
                    return collection.Count == 0;
            }
            using (var enumerator = source.GetEnumerator())
            {
                return !enumerator.MoveNext();
            }
        }

        public static int SafeCount<T>(this List<T> list) => list?.Count ?? 0;

        /// <summary>
        /// Makes target an element-wise copy of source, creating it when it is null; a null source
        /// leaves target as it is. Returns target, so a null field can be assigned the result.
        /// </summary>
        public static List<T> Synchronize<T>(this List<T> target, List<T> source)
        {
            target ??= new List<T>(source.SafeCount());
            if (source == null) return target;
            target.Clear();
            target.AddRange(source);
            return target;
        }
    }
}
