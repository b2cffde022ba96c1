// Stand-in for UnityEngine.Rendering.RenderTargetIdentifier (the Unity engine is not rebuilt here): names a property id or a RenderBuffer.
using System;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private enum Kind { PropertyID, Buffer }

        private readonly Kind m_Kind;
        private readonly int m_NameID;
        private readonly RenderBuffer m_Buffer;

        private RenderTargetIdentifier(Kind kind, int nameID, RenderBuffer buffer)
        {
            m_Kind = kind;
            m_NameID = nameID;
            m_Buffer = buffer;
        }

        /// <summary>
        /// Only property ids and RenderBuffers convert here; Unity also converts Texture, string
        /// and BuiltinRenderTextureType values.
        /// </summary>
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Kind.PropertyID, nameID, default);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(Kind.Buffer, 0, buf);

        public bool Equals(RenderTargetIdentifier other) => m_Kind == other.m_Kind && m_NameID == other.m_NameID && m_Buffer.Equals(other.m_Buffer);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Kind, m_NameID, m_Buffer);

        public override string ToString() => m_Kind == Kind.PropertyID ? "NameID " + m_NameID : m_Buffer.ToString();
    }
}
