// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and Coroutine (the Unity engine is not
// rebuilt here): component lookup, enabled state with OnEnable/OnDisable, and coroutines stepped by EngineLoop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal bool awoken;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        /// <summary>
        /// This walks every ancestor whether active or not, unlike Unity, whose
        /// GetComponentInParent&lt;T&gt;() only returns components on active game objects by
        /// default.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        internal override void DestroyObject()
        {
            if (this is Behaviour behaviour) EngineLoop.Deactivate(behaviour);
            if (awoken || !(this is MonoBehaviour)) EngineLoop.Send(this, "OnDestroy");
            EngineLoop.StopCoroutines(this);
            gameObject.components.Remove(this);
            base.DestroyObject();
        }

        internal override Object CloneObject(Transform parent)
        {
            var copy = (GameObject)gameObject.CloneObject(parent);
            return copy.components[gameObject.components.IndexOf(this)];
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool enableSent;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (!gameObject.activeInHierarchy) return;
                if (value) EngineLoop.Activate(this);
                else EngineLoop.Deactivate(this);
            }
        }

        public bool isActiveAndEnabled => _enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>
        /// Only the IEnumerator overload exists here; Unity also has a string overload,
        /// StopCoroutine and StopAllCoroutines.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        /// <summary>`yield return null` resumes after the Updates of the next frame.</summary>
        internal int waitsUntilFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }
}
