using UnityEngine;

namespace Rentetor.Tools
{
    /// <summary>
    /// Null-tolerant helpers: a null or destroyed receiver makes them do nothing.
    /// </summary>
    public static class ComponentExtensions
    {
        public static void SafeDestroyGO(this Component component)
        {
            if (component == null) return;
            Object.Destroy(component.gameObject);
        }

        public static void SafeSetActive(this GameObject gameObject, bool active)
        {
            if (gameObject == null) return;
            gameObject.SetActive(active);
        }

        /// <summary>
        /// Destroys the GameObject of every child. Walks backwards, since a destroyed child may
        /// leave the hierarchy at once.
        /// </summary>
        public static void ClearChildren(this Transform transform)
        {
            for (var i = transform.childCount - 1; i >= 0; i--)
            {
                Object.Destroy(transform.GetChild(i).gameObject);
            }
        }

        public static void SafeSetEnabled(this Behaviour behaviour, bool enabled)
        {
            if (behaviour == null) return;
            behaviour.enabled = enabled;
        }

        /// <summary>
        /// False for a null or destroyed behaviour.
        /// </summary>
        public static bool IsActiveAndEnabled(this Behaviour behaviour) => behaviour != null && behaviour.isActiveAndEnabled;

        /// <summary>
        /// The component of type T already on the GameObject, else a new one.
        /// </summary>
        public static T AddComponentEx<T>(this GameObject gameObject) where T : Component
        {
            var component = gameObject.GetComponent<T>();
            return component != null ? component : gameObject.AddComponent<T>();
        }
    }
}
