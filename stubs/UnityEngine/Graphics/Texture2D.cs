// Stand-in for UnityEngine.Texture2D (the Unity engine is not rebuilt here): keeps real pixels as a Color[] (row-major, y = 0 first), no GPU upload.
using System;
using Unity.Collections;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, R16 = 9, BGRA32 = 14,
        RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63,
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D s_White;
        internal Color[] m_Pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }

        /// <summary>
        /// mipChain and linear are ignored, and pixels stay Color whatever textureFormat says, with
        /// none of Unity's format conversion.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            Allocate(width, height);
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (s_White == null)
                {
                    s_White = new Texture2D(4, 4) { name = "UnityWhite" };
                    Array.Fill(s_White.m_Pixels, new Color(1f, 1f, 1f, 1f));
                }
                return s_White;
            }
        }

        private void Allocate(int w, int h)
        {
            if (w < 0 || h < 0) throw new ArgumentException("Texture dimensions must not be negative");
            m_Width = w;
            m_Height = h;
            m_Pixels = new Color[w * h];
        }

        /// <summary>
        /// Always clamps out-of-range coordinates, while Unity clamps or repeats by wrapMode, whose
        /// default here is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y)
        {
            x = System.Math.Clamp(x, 0, m_Width - 1);
            y = System.Math.Clamp(y, 0, m_Height - 1);
            return m_Pixels[y * m_Width + x];
        }

        // Shares the texture's own pixel buffer (only T = Color is supported).
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            if (typeof(T) != typeof(Color))
                throw new NotSupportedException("Stand-in GetRawTextureData supports only Color, not " + typeof(T).Name);
            return new NativeArray<T>((T[])(object)m_Pixels);
        }

        // Only mip 0 is kept; other mip levels are accepted and ignored.
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel) where T : struct
        {
            if (typeof(T) != typeof(Color))
                throw new NotSupportedException("Stand-in SetPixelData supports only Color, not " + typeof(T).Name);
            var src = (Color[])(object)data.m_Buffer;
            if (mipLevel != 0 || ReferenceEquals(src, m_Pixels)) return;
            Array.Copy(src, m_Pixels, m_Pixels.Length);
        }

        /// <summary>
        /// Empty here; Unity's Apply uploads pixel changes to the GPU and by default updates
        /// mipmaps.
        /// </summary>
        public void Apply() { }

        public bool Reinitialize(int width, int height)
        {
            Allocate(width, height);
            return true;
        }

        public bool Reinitialize(int width, int height, TextureFormat format, bool hasMipMap)
        {
            Allocate(width, height);
            this.format = format;
            return true;
        }
    }
}
