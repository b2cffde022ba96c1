// Stand-in for Unity.Collections.NativeArray<T> (the Unity engine is not rebuilt here): a managed array, possibly shared with a texture.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        internal T[] m_Buffer;
        internal Allocator m_Allocator;

        public NativeArray(int length, Allocator allocator)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            if (allocator <= Allocator.None) throw new ArgumentException("Allocator must be Temp, TempJob or Persistent", nameof(allocator));
            m_Buffer = new T[length];
            m_Allocator = allocator;
        }

        // Shares 'buffer' (no copy); the stand-in owns it, so Dispose is refused like Unity's engine-owned arrays.
        internal NativeArray(T[] buffer)
        {
            m_Buffer = buffer ?? throw new ArgumentNullException(nameof(buffer));
            m_Allocator = Allocator.None;
        }

        public bool IsCreated => m_Buffer != null;
        public int Length => m_Buffer?.Length ?? 0;

        public T this[int index]
        {
            get => Checked()[index];
            set => Checked()[index] = value;
        }

        public T[] ToArray() => (T[])Checked().Clone();

        public void Dispose()
        {
            if (m_Buffer == null) throw new ObjectDisposedException("The NativeArray is already disposed or was never created.");
            if (m_Allocator == Allocator.None)
                throw new InvalidOperationException("The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            m_Buffer = null;
        }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Checked()).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private T[] Checked() => m_Buffer ?? throw new ObjectDisposedException("The NativeArray has been deallocated or was never created.");
    }
}
