// Stand-in for UnityEngine.Rendering.RenderTargetIdentifier (the Unity engine is not rebuilt here): names a property id, a RenderBuffer or a Texture.
using System;

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private enum Kind { PropertyID, Buffer, Texture }

        private readonly Kind m_Kind;
        private readonly int m_NameID;
        private readonly RenderBuffer m_Buffer;
        private readonly Texture m_Texture;

        private RenderTargetIdentifier(Kind kind, int nameID, RenderBuffer buffer, Texture texture)
        {
            m_Kind = kind;
            m_NameID = nameID;
            m_Buffer = buffer;
            m_Texture = texture;
        }

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(Kind.PropertyID, nameID, default, null);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buf) => new RenderTargetIdentifier(Kind.Buffer, 0, buf, null);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(Kind.Texture, 0, default, tex);

        public bool Equals(RenderTargetIdentifier other) =>
            m_Kind == other.m_Kind && m_NameID == other.m_NameID && m_Buffer.Equals(other.m_Buffer) && ReferenceEquals(m_Texture, other.m_Texture);
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() =>
            HashCode.Combine(m_Kind, m_NameID, m_Buffer, m_Texture is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_Texture));
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);

        public override string ToString() => m_Kind switch
        {
            Kind.PropertyID => "NameID " + m_NameID,
            Kind.Buffer => m_Buffer.ToString(),
            _ => "Texture '" + (m_Texture is null ? "null" : m_Texture.name) + "'",
        };
    }
}
