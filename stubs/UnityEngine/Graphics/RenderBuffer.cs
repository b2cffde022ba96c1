// Stand-in for UnityEngine.RenderBuffer (the Unity engine is not rebuilt here): names the color or depth buffer of a RenderTexture, or of the screen.
using System;

namespace UnityEngine
{
    public struct RenderBuffer : IEquatable<RenderBuffer>
    {
        internal readonly RenderTexture m_Owner; // null = the screen's back buffer
        internal readonly bool m_IsDepth;

        internal RenderBuffer(RenderTexture owner, bool isDepth)
        {
            m_Owner = owner;
            m_IsDepth = isDepth;
        }

        public bool Equals(RenderBuffer other) => ReferenceEquals(m_Owner, other.m_Owner) && m_IsDepth == other.m_IsDepth;
        public override bool Equals(object obj) => obj is RenderBuffer other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Owner is null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(m_Owner), m_IsDepth);
        public static bool operator ==(RenderBuffer a, RenderBuffer b) => a.Equals(b);
        public static bool operator !=(RenderBuffer a, RenderBuffer b) => !a.Equals(b);

        public override string ToString() => (m_Owner is null ? "Screen" : "RenderTexture '" + m_Owner.name + "'") + (m_IsDepth ? " depth" : " color");
    }
}
