// Stand-in for Unity.Collections.NativeArray<T> (the Unity engine is not rebuilt here): a managed array,
// shared with the texture that handed it out.
namespace Unity.Collections
{
    public struct NativeArray<T> where T : struct
    {
        internal readonly T[] m_Buffer;

        internal NativeArray(T[] buffer) => m_Buffer = buffer;

        public T this[int index]
        {
            get => m_Buffer[index];
            set => m_Buffer[index] = value;
        }
    }
}
