// Stand-in for UnityEngine.MaterialPropertyBlock (the Unity engine is not rebuilt here): a real per-renderer property store.
namespace UnityEngine
{
    public sealed class MaterialPropertyBlock
    {
        private readonly PropertyStore m_Props = new PropertyStore();

        public MaterialPropertyBlock() { }

        public void Clear() => m_Props.Clear();

        public void SetFloat(int nameID, float value) => m_Props.Set(nameID, value);
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => m_Props.GetFloat(nameID);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));

        public void SetVector(int nameID, Vector4 value) => m_Props.Set(nameID, value);
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public Vector4 GetVector(int nameID) => m_Props.GetVector(nameID);
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));

        public void SetTexture(int nameID, Texture value) => m_Props.Set(nameID, value);
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => m_Props.GetTexture(nameID);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        // Stand-in extra: replaces this block's contents with a copy of other's (renderers copy blocks in and out).
        public void CopyFrom(MaterialPropertyBlock other) => m_Props.CopyFrom(other?.m_Props);
    }
}
