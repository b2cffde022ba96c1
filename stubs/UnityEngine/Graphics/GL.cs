// Stand-in for UnityEngine.GL (the Unity engine is not rebuilt here): immediate-mode calls that draw nothing.
namespace UnityEngine
{
    public static class GL
    {
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
    }
}
