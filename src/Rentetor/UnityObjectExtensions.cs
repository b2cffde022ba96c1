using UnityEngine;
using Object = UnityEngine.Object;

namespace Rentetor
{
    /// <summary>
    /// Null tests that follow Unity's rule: a destroyed object counts as null.
    /// </summary>
    public static class UnityObjectExtensions
    {
        public static bool IsNull(this Object obj) => obj == null;

        public static bool IsNotNull(this Object obj) => obj != null;

        /// <summary>
        /// Returns a true null for a destroyed object, so that ?. and ?? can be used on the result.
        /// </summary>
        public static T Safe<T>(this T obj) where T : Object => obj == null ? null : obj;

        public static void SafeDestroy(this Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }

        public static void ReleaseTemporary(this RenderTexture texture) => RenderTexture.ReleaseTemporary(texture);
    }
}
