// Stand-in for UnityEngine.Texture (the Unity engine is not rebuilt here): size and sampling settings, no GPU resource.

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public abstract class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public int width => m_Width;
        public int height => m_Height;

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }
}
