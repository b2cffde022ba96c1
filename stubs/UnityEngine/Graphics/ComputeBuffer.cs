// Stand-in for UnityEngine.ComputeBuffer (the Unity engine is not rebuilt here): a zero-filled byte store, nothing on a GPU ever writes it.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public class ComputeBuffer
    {
        private byte[] m_Data;

        public ComputeBuffer(int count, int stride)
        {
            if (count <= 0) throw new ArgumentException("ComputeBuffer count must be greater than 0", nameof(count));
            // Any positive stride passes here, while Unity also requires a multiple of 4.
            if (stride <= 0) throw new ArgumentException("ComputeBuffer stride must be greater than 0", nameof(stride));
            this.count = count;
            m_Data = new byte[(long)count * stride];
        }

        public int count { get; }
        public bool IsValid() => m_Data != null;

        public void SetData(Array data) => Transfer(data, toBuffer: true);
        public void GetData(Array data) => Transfer(data, toBuffer: false);

        public void Release() => m_Data = null;

        private void Transfer(Array data, bool toBuffer)
        {
            if (data == null) throw new ArgumentNullException(nameof(data));
            if (m_Data == null) throw new InvalidOperationException("The ComputeBuffer has been released");
            var elem = data.GetType().GetElementType();
            long bytes = (long)data.Length * ElementSize(elem);
            if (bytes > m_Data.Length) throw new ArgumentException("Array is larger than the ComputeBuffer");
            if (elem.IsPrimitive)
            {
                if (toBuffer) Buffer.BlockCopy(data, 0, m_Data, 0, (int)bytes);
                else Buffer.BlockCopy(m_Data, 0, data, 0, (int)bytes);
                return;
            }
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned); // arrays of plain structs
            try
            {
                IntPtr p = handle.AddrOfPinnedObject();
                if (toBuffer) Marshal.Copy(p, m_Data, 0, (int)bytes);
                else Marshal.Copy(m_Data, 0, p, (int)bytes);
            }
            finally { handle.Free(); }
        }

        private static int ElementSize(Type t) =>
            (int)typeof(Unsafe).GetMethod(nameof(Unsafe.SizeOf)).MakeGenericMethod(t).Invoke(null, null);
    }
}
