// Stand-in for UnityEngine.Shader (the Unity engine is not rebuilt here): property ids and a real global property/keyword store, no GPU program.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Shader : Object
    {
        private static readonly Dictionary<string, int> s_Ids = new Dictionary<string, int>();
        private static readonly PropertyStore s_Globals = new PropertyStore();
        private static readonly HashSet<string> s_Keywords = new HashSet<string>();

        /// <summary>
        /// Ids here count up from 1 in order of first request, so they depend on call order and
        /// differ from Unity's.
        /// </summary>
        public static int PropertyToID(string name)
        {
            name ??= string.Empty;
            lock (s_Ids)
            {
                if (!s_Ids.TryGetValue(name, out int id)) s_Ids[name] = id = s_Ids.Count + 1;
                return id;
            }
        }

        // Stand-in: every shader name is found.
        public static Shader Find(string name) => new Shader { name = name };

        public static void SetGlobalFloat(int nameID, float value) => s_Globals.Set(nameID, value);
        public static void SetGlobalInt(string name, int value) => s_Globals.Set(PropertyToID(name), (float)value);
        public static void SetGlobalVector(int nameID, Vector4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalColor(int nameID, Color value) => s_Globals.Set(nameID, value);
        public static void SetGlobalMatrix(int nameID, Matrix4x4 value) => s_Globals.Set(nameID, value);
        public static void SetGlobalTexture(int nameID, Texture value) => s_Globals.Set(nameID, value);

        public static float GetGlobalFloat(int nameID) => s_Globals.GetFloat(nameID);
        public static int GetGlobalInt(string name) => (int)s_Globals.GetFloat(PropertyToID(name));
        public static Vector4 GetGlobalVector(int nameID) => s_Globals.GetVector(nameID);
        public static Color GetGlobalColor(int nameID) => s_Globals.GetColor(nameID);
        public static Matrix4x4 GetGlobalMatrix(int nameID) => s_Globals.GetMatrix(nameID);
        public static Texture GetGlobalTexture(int nameID) => s_Globals.GetTexture(nameID);

        public static void EnableKeyword(string keyword) => s_Keywords.Add(keyword);
        public static void DisableKeyword(string keyword) => s_Keywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => s_Keywords.Contains(keyword);

        // Stand-in extra (tests): forget all global properties and keywords; property ids stay as they are.
        public static void ResetGlobals()
        {
            s_Globals.Clear();
            s_Keywords.Clear();
        }
    }
}
