/*
 * Extension helpers that widen a Vector2 or Vector3Int to a Vector3 (a Vector2 gets z = 0) and
 * replace only the z component.
 */
using UnityEngine;

namespace Rentetor.Tools
{
    public static class VectorExtensions
    {
        public static Vector3 ToVector3(this Vector2 vector) => new Vector3(vector.x, vector.y, 0f);

        public static Vector3 ToVector3(this Vector3Int vector) => new Vector3(vector.x, vector.y, vector.z);

        public static Vector3 SetZ(this Vector3 vector, float z) => new Vector3(vector.x, vector.y, z);
    }
}
