using System;

namespace Rentetor.Tools
{
    /// <summary>
    /// Marker only; it has no behaviour.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SafeInitializeOnLoadAttribute : Attribute
    {
    }
}
