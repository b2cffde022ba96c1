// Stand-in for UnityEngine.ComputeShader (the Unity engine is not rebuilt here): records kernels, buffer bindings, values and dispatches; runs nothing.
using System.Collections.Generic;

namespace UnityEngine
{
    public class ComputeShader : Object
    {
        private readonly Dictionary<string, int> m_Kernels = new Dictionary<string, int>();
        private readonly Dictionary<(int, int), ComputeBuffer> m_Buffers = new Dictionary<(int, int), ComputeBuffer>();
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        // Stand-in extra: every Dispatch in call order.
        public readonly List<(int kernel, int x, int y, int z)> dispatches = new List<(int kernel, int x, int y, int z)>();

        // Stand-in: the host creates compute shaders (Unity loads them as assets).
        public ComputeShader() { }

        // Stand-in: every kernel name exists; indices are handed out in first-asked order.
        public int FindKernel(string name)
        {
            if (!m_Kernels.TryGetValue(name, out int k)) m_Kernels[name] = k = m_Kernels.Count;
            return k;
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => m_Buffers[(kernelIndex, nameID)] = buffer;
        // Plain: nothing reads a texture binding back.
        public void SetTexture(int kernelIndex, int nameID, Texture texture) { }
        public void SetFloat(int nameID, float val) => m_Values[nameID] = val;
        public void SetInt(int nameID, int val) => m_Values[nameID] = val;
        public void SetVector(int nameID, Vector4 val) => m_Values[nameID] = val;
        public void SetMatrix(int nameID, Matrix4x4 val) => m_Values[nameID] = val;
        public void SetVectorArray(int nameID, Vector4[] values) => m_Values[nameID] = (Vector4[])values?.Clone();

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) =>
            dispatches.Add((kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ));

        // Stand-in extras: read back what was bound or set (missing -> null / 0 / zero).
        public ComputeBuffer GetBuffer(int kernelIndex, int nameID) => m_Buffers.TryGetValue((kernelIndex, nameID), out var b) ? b : null;

        public Vector4[] GetVectorArray(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is Vector4[] a ? (Vector4[])a.Clone() : null;
    }
}
