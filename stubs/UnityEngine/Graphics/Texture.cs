// Stand-in for UnityEngine.Texture (the Unity engine is not rebuilt here): size and sampling settings, no GPU resource.
using System;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public abstract class Texture : Object
    {
        internal int m_Width;
        internal int m_Height;

        public virtual int width
        {
            get => m_Width;
            set => throw new NotSupportedException("width is read-only for this texture type");
        }

        public virtual int height
        {
            get => m_Height;
            set => throw new NotSupportedException("height is read-only for this texture type");
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
    }
}
