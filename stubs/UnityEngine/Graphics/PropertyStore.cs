// Stand-in helper for Unity's shader property storage (the Unity engine is not rebuilt here): id -> value map shared by Shader globals, Material and MaterialPropertyBlock.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    internal sealed class PropertyStore
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public int Count => m_Values.Count;
        public bool Has(int id) => m_Values.ContainsKey(id);
        public void Clear() => m_Values.Clear();
        public void Set(int id, object value) => m_Values[id] = value;

        // Arrays are stored as private copies and never mutated in place, so sharing them between stores is safe.
        public void CopyFrom(PropertyStore other)
        {
            if (ReferenceEquals(this, other)) return;
            m_Values.Clear();
            if (other == null) return;
            foreach (var kv in other.m_Values) m_Values[kv.Key] = kv.Value;
        }

        public float GetFloat(int id)
        {
            m_Values.TryGetValue(id, out var v);
            return v is float f ? f : 0f;
        }

        // Colors and vectors share one slot kind in Unity, so each reads the other.
        public Vector4 GetVector(int id)
        {
            m_Values.TryGetValue(id, out var v);
            if (v is Vector4 vec) return vec;
            if (v is Color c) return new Vector4(c.r, c.g, c.b, c.a);
            return default;
        }

        public Color GetColor(int id)
        {
            m_Values.TryGetValue(id, out var v);
            if (v is Color c) return c;
            if (v is Vector4 vec) return new Color(vec.x, vec.y, vec.z, vec.w);
            return default;
        }

        public Matrix4x4 GetMatrix(int id)
        {
            m_Values.TryGetValue(id, out var v);
            return v is Matrix4x4 m ? m : default;
        }

        public Texture GetTexture(int id)
        {
            m_Values.TryGetValue(id, out var v);
            return v as Texture;
        }

        public float[] GetFloatArray(int id)
        {
            m_Values.TryGetValue(id, out var v);
            return v is float[] a ? (float[])a.Clone() : null;
        }

        public Vector4[] GetVectorArray(int id)
        {
            m_Values.TryGetValue(id, out var v);
            return v is Vector4[] a ? (Vector4[])a.Clone() : null;
        }
    }
}
