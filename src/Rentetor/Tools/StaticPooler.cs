using System.Collections.Generic;

namespace Rentetor.Tools
{
    /// <summary>
    /// One pool per type. Get takes a kept object (or a new one) and prepares it; Free resets it
    /// and keeps it for a later Get.
    /// </summary>
    public static class StaticPooler<T> where T : class, IPoolable, new()
    {
        private static readonly Stack<T> _pool = new Stack<T>();

        public static T Get()
        {
            var item = _pool.Count > 0 ? _pool.Pop() : new T();
            item.Prepare();
            return item;
        }

        public static void Free(T item)
        {
            item.ResetElement();
            _pool.Push(item);
        }
    }

    public static class StaticPooler
    {
        public static void Free<T>(T item) where T : class, IPoolable, new() => StaticPooler<T>.Free(item);
    }
}
