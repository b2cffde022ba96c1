// Stand-in for UnityEngine.Mesh (the Unity engine is not rebuilt here): keeps vertex data and per-submesh indices, no GPU buffers.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector4[] m_Tangents = Array.Empty<Vector4>();
        private Color[] m_Colors = Array.Empty<Color>();
        private Vector2[] m_Uv = Array.Empty<Vector2>();
        private Vector2[] m_Uv2 = Array.Empty<Vector2>();
        private readonly List<(int[] indices, MeshTopology topology)> m_SubMeshes = new List<(int[], MeshTopology)>();

        public Mesh() { }

        private static T[] Copy<T>(T[] a) => a == null ? Array.Empty<T>() : (T[])a.Clone();

        public Vector3[] vertices { get => Copy(m_Vertices); set => m_Vertices = Copy(value); }
        public Vector3[] normals { get => Copy(m_Normals); set => m_Normals = Copy(value); }
        public Vector4[] tangents { get => Copy(m_Tangents); set => m_Tangents = Copy(value); }
        public Color[] colors { get => Copy(m_Colors); set => m_Colors = Copy(value); }
        public Vector2[] uv { get => Copy(m_Uv); set => m_Uv = Copy(value); }
        public Vector2[] uv2 { get => Copy(m_Uv2); set => m_Uv2 = Copy(value); }
        public int vertexCount => m_Vertices.Length;

        // Setting triangles makes submesh 0 a triangle list; getting returns every triangle submesh, concatenated.
        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var sm in m_SubMeshes) if (sm.topology == MeshTopology.Triangles) all.AddRange(sm.indices);
                return all.ToArray();
            }
            set => SetIndices(value, MeshTopology.Triangles, 0);
        }

        /// <summary>
        /// Unlike Unity, a submesh index at or past the current count adds empty triangle submeshes
        /// instead of failing, and no index is checked against vertexCount.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            if (submesh < 0) throw new IndexOutOfRangeException("Invalid submesh index " + submesh);
            while (m_SubMeshes.Count <= submesh) m_SubMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
            m_SubMeshes[submesh] = (Copy(indices), topology);
        }

        public int[] GetIndices(int submesh) =>
            submesh >= 0 && submesh < m_SubMeshes.Count ? Copy(m_SubMeshes[submesh].indices) : Array.Empty<int>();

        public MeshTopology GetTopology(int submesh) =>
            submesh >= 0 && submesh < m_SubMeshes.Count ? m_SubMeshes[submesh].topology : MeshTopology.Triangles;
    }
}
