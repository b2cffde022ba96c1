namespace Rentetor.Tools.PropertyDriver
{
    public static class UnityPropertyPaths
    {
        /// <summary>
        /// The engine's serialized path of a C# property: "m_" and the name with its first letter
        /// upper-cased, e.g. enabled gives m_Enabled.
        /// </summary>
        public static string GetSetterPropertyPath(string propertyName)
            => "m_" + char.ToUpperInvariant(propertyName[0]) + propertyName.Substring(1);
    }
}
