// Stand-in for Sirenix.Utilities (Odin's utility library is not available here): the one extension the project calls.
namespace Sirenix.Utilities
{
    public static class UnityExtensions
    {
        /// <summary>True for a null reference and for a destroyed engine object.</summary>
        public static bool SafeIsUnityNull(this UnityEngine.Object obj) => obj == null;
    }
}
