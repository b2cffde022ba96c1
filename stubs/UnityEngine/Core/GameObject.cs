// Stand-in for UnityEngine.GameObject (the Unity engine is not rebuilt here): components, active state,
// tag and layer, with the engine's lifecycle (RequireComponent, Awake/OnEnable on activation).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            EngineLoop.Register(this);
        }

        public Transform transform { get; }
        /// <summary>
        /// Any int is kept here, while Unity allows only layers 0 to 31 and reports an error
        /// otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, while Unity throws when the tag is not defined in the
        /// project.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) EngineLoop.ActiveChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only the first type a RequireComponent names is added here, while Unity also
                // adds its second and third.
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            SerializedDefaults.Fill(component);
            components.Add(component);
            if (activeInHierarchy) EngineLoop.Activate(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
            {
                if (component is T t) return t;
            }
            return default;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (var component in components)
            {
                if (component is T t) found.Add(t);
            }
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(found, includeInactive);
            return found.ToArray();
        }

        private void CollectInChildren<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(GetComponents<T>());
            foreach (var child in transform.children) child.gameObject.CollectInChildren(found, includeInactive);
        }

        internal override void DestroyObject()
        {
            // As the engine does, the whole object gets OnDisable before any of its components is destroyed.
            if (activeInHierarchy) EngineLoop.ActiveChanged(this, false);
            foreach (var child in transform.children.ToArray()) child.gameObject.DestroyObject();
            foreach (var component in components.ToArray())
            {
                if (component != transform) component.DestroyObject();
            }
            transform.Detach();
            transform.destroyed = true;
            base.DestroyObject();
            EngineLoop.Unregister(this);
        }

        internal override Object CloneObject(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, hideFlags = hideFlags, _activeSelf = false };
            CopyInto(copy, parent);
            copy.SetActive(_activeSelf);
            return copy;
        }

        private void CopyInto(GameObject copy, Transform parent)
        {
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            copy.transform.localScale = transform.localScale;
            foreach (var component in components)
            {
                if (component == transform) continue;
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.gameObject = copy;
                SerializedDefaults.CopySerialized(component, clone);
                copy.components.Add(clone);
            }
            foreach (var child in transform.children)
            {
                var childCopy = new GameObject(child.gameObject.name) { layer = child.gameObject.layer, tag = child.gameObject.tag, _activeSelf = child.gameObject._activeSelf };
                child.gameObject.CopyInto(childCopy, copy.transform);
            }
        }
    }
}
