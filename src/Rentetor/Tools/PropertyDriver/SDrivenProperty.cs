using System;
using System.Runtime.CompilerServices;

namespace Rentetor.Tools.PropertyDriver
{
    /// <summary>
    /// A property of an engine object, by serialized path. Targets compare by reference, so a
    /// destroyed target still equals only itself.
    /// </summary>
    public readonly struct SDrivenProperty : IEquatable<SDrivenProperty>
    {
        public UnityEngine.Object Target { get; }
        public string PropertyPath { get; }

        public SDrivenProperty(UnityEngine.Object target, string propertyPath)
        {
            Target = target;
            PropertyPath = propertyPath;
        }

        public bool Equals(SDrivenProperty other)
            => ReferenceEquals(Target, other.Target) && string.Equals(PropertyPath, other.PropertyPath, StringComparison.Ordinal);

        public override bool Equals(object obj) => obj is SDrivenProperty other && Equals(other);

        public override int GetHashCode()
            => (RuntimeHelpers.GetHashCode(Target) * 397) ^ (PropertyPath == null ? 0 : StringComparer.Ordinal.GetHashCode(PropertyPath));

        public static implicit operator SDrivenProperty((UnityEngine.Object target, string path) property)
            => new SDrivenProperty(property.target, property.path);
    }
}
