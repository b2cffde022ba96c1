using UnityEngine;

namespace Rentetor.Tools
{
    /// <summary>
    /// The Safe setters do nothing on a null or destroyed material.
    /// </summary>
    public static class MaterialExtensions
    {
        public static void SafeSetColor(this Material material, int nameID, Color value)
        {
            if (material == null) return;
            material.SetColor(nameID, value);
        }

        public static void SafeSetVector(this Material material, int nameID, Vector4 value)
        {
            if (material == null) return;
            material.SetVector(nameID, value);
        }

        public static void SetKeyword(this Material material, string keyword, bool enabled)
        {
            if (enabled) material.EnableKeyword(keyword);
            else material.DisableKeyword(keyword);
        }
    }
}
