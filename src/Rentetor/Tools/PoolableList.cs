using System;
using System.Collections.Generic;

namespace Rentetor.Tools
{
    /// <summary>
    /// A pooled List. Free or Dispose gives it back to the pool; the list must not be used after.
    /// </summary>
    public class PoolableList<T> : IPoolable, IDisposable
    {
        private readonly List<T> _list = new List<T>();

        public List<T> List => _list;

        /// <summary>
        /// An empty pooled list.
        /// </summary>
        public static PoolableList<T> Pool() => StaticPooler<PoolableList<T>>.Get();

        /// <summary>
        /// A pooled list holding a copy of source (empty for a null source).
        /// </summary>
        public static PoolableList<T> Pool(IEnumerable<T> source)
        {
            var pooled = Pool();
            if (source != null) pooled._list.AddRange(source);
            return pooled;
        }

        /// <summary>
        /// An empty pooled list handed out through list; disposing the result gives it back.
        /// </summary>
        public static IDisposable Pool(out List<T> list)
        {
            var pooled = Pool();
            list = pooled._list;
            return pooled;
        }

        public void Free() => StaticPooler<PoolableList<T>>.Free(this);

        public void Dispose() => Free();

        public void Prepare() => _list.Clear();

        public void ResetElement() => _list.Clear();
    }

    public static class PoolableListExtensions
    {
        /// <summary>
        /// A pooled copy of source, so the original may change while the copy is walked.
        /// Disposing the result gives the copy back to the pool.
        /// </summary>
        public static IDisposable Pool<T>(this List<T> source, out List<T> copy)
        {
            var pooled = PoolableList<T>.Pool(source);
            copy = pooled.List;
            return pooled;
        }
    }
}
