// Stand-in for UnityEngine.Material (the Unity engine is not rebuilt here): a real property store and keyword list, no shader program.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Material : Object
    {
        private static readonly int s_MainTex = Shader.PropertyToID("_MainTex");

        internal readonly PropertyStore m_Props = new PropertyStore();
        private readonly List<string> m_Keywords = new List<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Material(Material source)
        {
            if (source is null) throw new System.ArgumentNullException(nameof(source));
            name = source.name;
            shader = source.shader;
            CopyPropertiesFromMaterial(source);
        }

        public Shader shader { get; set; }

        public Texture mainTexture
        {
            get => GetTexture(s_MainTex);
            set => SetTexture(s_MainTex, value);
        }

        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetInt(int nameID, int value) => m_Props.Set(nameID, (float)value);
        public int GetInt(int nameID) => (int)m_Props.GetFloat(nameID);

        public void SetColor(int nameID, Color value) => m_Props.Set(nameID, value);
        public Color GetColor(int nameID) => m_Props.GetColor(nameID);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public Vector4 GetVector(int nameID) => m_Props.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetMatrix(int nameID, Matrix4x4 value) => m_Props.Set(nameID, value);

        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public Texture GetTexture(int nameID) => m_Props.GetTexture(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void SetFloatArray(int nameID, float[] values)
        {
            if (values == null) throw new System.ArgumentNullException(nameof(values));
            m_Props.Set(nameID, (float[])values.Clone());
        }
        public float[] GetFloatArray(int nameID) => m_Props.GetFloatArray(nameID);

        public void SetVectorArray(int nameID, Vector4[] values)
        {
            if (values == null) throw new System.ArgumentNullException(nameof(values));
            m_Props.Set(nameID, (Vector4[])values.Clone());
        }
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetVectorArray(int nameID, List<Vector4> values)
        {
            if (values == null) throw new System.ArgumentNullException(nameof(values));
            m_Props.Set(nameID, values.ToArray());
        }
        public Vector4[] GetVectorArray(int nameID) => m_Props.GetVectorArray(nameID);

        // No shader source to inspect: a property "exists" once a value was set on this material.
        public bool HasProperty(int nameID) => m_Props.Has(nameID);

        public void EnableKeyword(string keyword)
        {
            if (!m_Keywords.Contains(keyword)) m_Keywords.Add(keyword);
        }
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => m_Keywords.Contains(keyword);

        public void CopyPropertiesFromMaterial(Material mat)
        {
            if (mat is null) throw new System.ArgumentNullException(nameof(mat));
            m_Props.CopyFrom(mat.m_Props);
            var keywords = mat.m_Keywords.ToArray();
            m_Keywords.Clear();
            m_Keywords.AddRange(keywords);
        }
    }
}
