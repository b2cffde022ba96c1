// Stand-in for UnityEngine.RenderTexture (the Unity engine is not rebuilt here): size/format bookkeeping and a temporary pool, no GPU surface.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9 }

    public class RenderTexture : Texture
    {
        private static readonly List<RenderTexture> s_FreeTemporaries = new List<RenderTexture>();
        private static readonly HashSet<RenderTexture> s_UsedTemporaries = new HashSet<RenderTexture>(ReferenceEqualityComparer.Instance);

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            m_Width = width;
            m_Height = height;
            this.depth = depth;
            this.format = format;
            wrapMode = TextureWrapMode.Clamp;
        }

        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }

        public static RenderTexture active { get; set; }

        // Stand-in extra: temporaries handed out by GetTemporary and not yet given back with ReleaseTemporary.
        public static int temporaryCount => s_UsedTemporaries.Count;

        public RenderBuffer colorBuffer => new RenderBuffer(this, false);
        public RenderBuffer depthBuffer => new RenderBuffer(this, true);

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default)
        {
            RenderTexture rt = null;
            for (int i = 0; i < s_FreeTemporaries.Count; i++)
            {
                var c = s_FreeTemporaries[i];
                if (c == null) { s_FreeTemporaries.RemoveAt(i--); continue; } // destroyed while pooled
                if (c.m_Width == width && c.m_Height == height && c.depth == depthBuffer && c.format == format)
                {
                    s_FreeTemporaries.RemoveAt(i);
                    rt = c;
                    break;
                }
            }
            rt ??= new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
            s_UsedTemporaries.Add(rt);
            return rt;
        }

        /// <summary>
        /// Pooled textures stay in the free list until destroyed, while Unity frees temporaries
        /// left unused for a few frames.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp)
        {
            if (temp is null || !s_UsedTemporaries.Remove(temp)) return;
            s_FreeTemporaries.Add(temp);
        }
    }
}
