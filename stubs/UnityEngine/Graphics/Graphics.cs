// Stand-in for UnityEngine.Graphics (the Unity engine is not rebuilt here): draws nothing, records every Blit for the host and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // Stand-in extra: one recorded Graphics.Blit. Material is a snapshot (new Material(mat)) taken at call time, or null.
    public sealed record BlitCall(Texture Source, RenderTexture Destination, Material Material, int Pass);

    public static class Graphics
    {
        // Stand-in extra: every Blit in call order (tests may Clear() it).
        public static readonly List<BlitCall> blits = new List<BlitCall>();

        public static RenderBuffer activeColorBuffer
        {
            get { var rt = RenderTexture.active; return rt != null ? rt.colorBuffer : new RenderBuffer(null, false); }
        }

        public static RenderBuffer activeDepthBuffer
        {
            get { var rt = RenderTexture.active; return rt != null ? rt.depthBuffer : new RenderBuffer(null, true); }
        }

        public static void Blit(Texture source, RenderTexture dest) => Record(source, dest, null, -1);

        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1)
        {
            if (mat == null) throw new ArgumentNullException(nameof(mat));
            Record(source, dest, new Material(mat), pass);
        }

        // Like Unity, dest (null = the screen) becomes the active render target.
        private static void Record(Texture source, RenderTexture dest, Material snapshot, int pass)
        {
            RenderTexture.active = dest;
            blits.Add(new BlitCall(source, dest, snapshot, pass));
        }

        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D s && dst is Texture2D d && s.m_Width == d.m_Width && s.m_Height == d.m_Height && !ReferenceEquals(s, d))
                Array.Copy(s.m_Pixels, d.m_Pixels, d.m_Pixels.Length);
        }
    }
}
