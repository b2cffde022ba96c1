namespace Rentetor.Tools.PropertyDriver
{
    /// <summary>
    /// A property of an engine object, by serialized path.
    /// </summary>
    public readonly record struct SDrivenProperty(UnityEngine.Object Target, string PropertyPath)
    {
        public static implicit operator SDrivenProperty((UnityEngine.Object target, string path) property)
            => new SDrivenProperty(property.target, property.path);
    }
}
