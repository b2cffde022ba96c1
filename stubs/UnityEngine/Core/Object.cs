// Stand-in for UnityEngine.Object and ScriptableObject (the Unity engine is not rebuilt here):
// live objects with names, Unity's destroyed-equals-null, Instantiate, Destroy and FindObjectsOfType.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        private string _name = "";
        internal bool destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// Unity gives each object its own instance ID, but here the value is the runtime's
        /// identity hash, which two live objects may share.
        /// </summary>
        public int GetInstanceID() => RuntimeHelpers.GetHashCode(this);

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            if (ReferenceEquals(a, null) || ReferenceEquals(b, null)) return IsDead(a) && IsDead(b);
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && IsDead(this);

        public override int GetHashCode() => GetInstanceID();

        public override string ToString() => $"{name} ({GetType().FullName})";

        /// <summary>Destroys at once: OnDisable and OnDestroy run, and the object equals null from then on.</summary>
        public static void Destroy(Object obj)
        {
            // Unity only marks the object and destroys it after the current frame's updates; this
            // stub tears it down inside the call.
            if (IsDead(obj)) return;
            obj.DestroyObject();
        }

        internal virtual void DestroyObject() => destroyed = true;

        public static T Instantiate<T>(T original) where T : Object => (T)original.CloneObject(null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)original.CloneObject(parent);

        internal virtual Object CloneObject(Transform parent)
        {
            // A copy constructor (Material has one) makes a true copy; other assets are copied field by field.
            var copyConstructor = GetType().GetConstructor(new[] { GetType() });
            var copy = copyConstructor != null ? (Object)copyConstructor.Invoke(new object[] { this }) : (Object)MemberwiseClone();
            copy.destroyed = false;
            copy.name = name + "(Clone)";
            return copy;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in EngineLoop.GameObjects())
            {
                if (!go.activeInHierarchy) continue;
                // Only components are gathered, so FindObjectsOfType<GameObject>() gives an empty
                // array here, whereas Unity returns the active GameObjects.
                foreach (var component in go.components)
                {
                    if (component is T t) found.Add(t);
                }
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)Activator.CreateInstance(type, true);
            SerializedDefaults.Fill(instance);
            EngineLoop.Send(instance, "Awake");
            EngineLoop.Send(instance, "OnEnable");
            return instance;
        }

        internal override void DestroyObject()
        {
            EngineLoop.Send(this, "OnDisable");
            EngineLoop.Send(this, "OnDestroy");
            base.DestroyObject();
        }

        internal override Object CloneObject(Transform parent)
        {
            var copy = (ScriptableObject)Activator.CreateInstance(GetType(), true);
            SerializedDefaults.CopySerialized(this, copy);
            copy.name = name + "(Clone)";
            return copy;
        }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }

    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }
}
