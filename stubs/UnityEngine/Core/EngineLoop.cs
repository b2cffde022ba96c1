// Stand-in for the engine's player loop (the Unity engine is not rebuilt here): the scene registry,
// message dispatch by name (most messages are private methods), coroutine stepping and one frame
// entry of the stand-in's own, EngineLoop.Frame, which the host program calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string, int), MethodInfo> _messages = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>One frame: Start (once), Update, coroutines, LateUpdate, then every enabled camera in depth order.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.frameCount++;
            // Unlike Unity's player loop, no FixedUpdate, physics or OnGUI step runs between these
            // phases.
            foreach (var behaviour in Behaviours())
            {
                if (behaviour.started || !behaviour.isActiveAndEnabled) continue;
                behaviour.started = true;
                Send(behaviour, "Start");
            }
            foreach (var behaviour in Behaviours())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, "Update");
            }
            foreach (var coroutine in _coroutines.ToArray())
            {
                if (!_coroutines.Contains(coroutine) || coroutine.waitsUntilFrame > Time.frameCount) continue;
                if (!coroutine.owner || !coroutine.owner.gameObject.activeInHierarchy || !Step(coroutine)) _coroutines.Remove(coroutine);
            }
            foreach (var behaviour in Behaviours())
            {
                if (behaviour.started && behaviour.isActiveAndEnabled) Send(behaviour, "LateUpdate");
            }
            var cameras = GameObjects().SelectMany(go => go.GetComponents<Camera>()).Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToArray();
            foreach (var camera in cameras)
            {
                if (camera.isActiveAndEnabled) camera.Render();
            }
        }

        /// <summary>Unloads the scene: destroys every game object and resets time, globals and the draw log.</summary>
        public static void Unload()
        {
            foreach (var go in GameObjects())
            {
                if (go && go.transform.parent == null) Object.Destroy(go);
            }
            _gameObjects.Clear();
            _coroutines.Clear();
            // Unity keeps Time.time and Time.frameCount counting across a scene change; here the
            // clock restarts from zero.
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            RenderTexture.active = null;
            Shader.ResetGlobals();
            Graphics.blits.Clear();
        }

        internal static GameObject[] GameObjects() => _gameObjects.ToArray();

        internal static void Register(GameObject go) => _gameObjects.Add(go);

        internal static void Unregister(GameObject go) => _gameObjects.Remove(go);

        internal static Camera FindMainCamera()
        {
            foreach (var go in _gameObjects)
            {
                if (go.tag != "MainCamera") continue;
                var camera = go.GetComponent<Camera>();
                if (camera != null && camera.isActiveAndEnabled) return camera;
            }
            return null;
        }

        private static MonoBehaviour[] Behaviours() => GameObjects().Where(go => go.activeInHierarchy).SelectMany(go => go.GetComponents<MonoBehaviour>()).ToArray();

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (var component in go.components.ToArray())
            {
                if (active) Activate(component);
                else
                {
                    if (component is Behaviour behaviour) Deactivate(behaviour);
                    StopCoroutines(component);
                }
            }
            foreach (var child in go.transform.children.ToArray())
            {
                if (child.gameObject.activeSelf) ActiveChanged(child.gameObject, active);
            }
        }

        /// <summary>Awake once, then OnEnable when the behaviour is enabled, as the engine does on activation.</summary>
        internal static void Activate(Component component)
        {
            if (component.destroyed || !component.gameObject.activeInHierarchy) return;
            if (!component.awoken)
            {
                component.awoken = true;
                Send(component, "Awake");
            }
            if (component is Behaviour behaviour && behaviour.enabled && !behaviour.enableSent && behaviour.isActiveAndEnabled)
            {
                behaviour.enableSent = true;
                Send(behaviour, "OnEnable");
            }
        }

        internal static void Deactivate(Behaviour behaviour)
        {
            if (!behaviour.enableSent) return;
            behaviour.enableSent = false;
            Send(behaviour, "OnDisable");
        }

        /// <summary>Calls the script's own method of that name (any visibility); an exception is logged, as the engine does.</summary>
        public static bool Send(object target, string message, params object[] args)
        {
            var method = FindMessage(target.GetType(), message, args.Length);
            if (method == null) return false;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException, target as Object);
            }
            return true;
        }

        internal static bool HasMessage(object target, string message, int argCount) => FindMessage(target.GetType(), message, argCount) != null;

        private static MethodInfo FindMessage(Type type, string message, int argCount)
        {
            var key = (type, message, argCount);
            if (_messages.TryGetValue(key, out var found)) return found;
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == argCount);
            }
            return _messages[key] = found;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!", owner);
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            if (Step(coroutine)) _coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void StopCoroutines(Component owner) => _coroutines.RemoveAll(c => ReferenceEquals(c.owner, owner));

        /// <summary>Runs the routine to its next wait: `yield return null` waits a frame, a yielded IEnumerator runs nested to its end.</summary>
        private static bool Step(Coroutine coroutine)
        {
            while (coroutine.stack.Count > 0)
            {
                var top = coroutine.stack.Peek();
                try
                {
                    if (!top.MoveNext())
                    {
                        coroutine.stack.Pop();
                        continue;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e, coroutine.owner);
                    return false;
                }
                if (top.Current is IEnumerator nested)
                {
                    coroutine.stack.Push(nested);
                    continue;
                }
                // Any yielded value that is not an IEnumerator, such as WaitForSeconds,
                // WaitForEndOfFrame or a Coroutine, waits one frame here. In Unity, those wait for
                // the time to pass, for the end of the frame or for the other coroutine.
                coroutine.waitsUntilFrame = Time.frameCount + 1;
                return true;
            }
            return false;
        }
    }

    /// <summary>What the engine's serializer does for a new object: serialized strings, arrays, lists and
    /// serializable classes are never null; copies take the serialized fields.</summary>
    internal static class SerializedDefaults
    {
        private static readonly HashSet<Type> EngineBases = new HashSet<Type> { typeof(object), typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject) };

        private static IEnumerable<FieldInfo> Fields(Type type, bool engineFields)
        {
            for (var t = type; t != null && !EngineBases.Contains(t); t = t.BaseType)
            {
                var engine = t.Assembly == typeof(Object).Assembly;
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Readonly fields pass this test, but Unity's serializer skips them.
                    if (engine ? engineFields : !field.IsDefined(typeof(NonSerializedAttribute), false) && (field.IsPublic || field.IsDefined(typeof(SerializeField), false)) && !typeof(Delegate).IsAssignableFrom(field.FieldType))
                        yield return field;
                }
            }
        }

        internal static void Fill(object target, int depth = 0)
        {
            // Nesting stops here once depth passes 7, while Unity's serializer allows a depth of
            // 10.
            if (depth > 7) return;
            foreach (var field in Fields(target.GetType(), false))
            {
                if (field.GetValue(target) != null) continue;
                var type = field.FieldType;
                object value = null;
                if (type == typeof(string)) value = "";
                else if (type.IsArray) value = Array.CreateInstance(type.GetElementType(), 0);
                else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) value = Activator.CreateInstance(type);
                else if (type.IsClass && !type.IsAbstract && type.IsDefined(typeof(SerializableAttribute), false) && !typeof(Object).IsAssignableFrom(type) && type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                {
                    value = Activator.CreateInstance(type, true);
                    Fill(value, depth + 1);
                }
                if (value != null) field.SetValue(target, value);
            }
        }

        internal static void CopySerialized(object source, object target)
        {
            foreach (var field in Fields(source.GetType(), true))
            {
                var value = field.GetValue(source);
                if (value is Array array) value = array.Clone();
                else if (value is IList list && value.GetType().IsGenericType) value = Activator.CreateInstance(value.GetType(), list);
                // A field that holds a serializable class instance shares it with the source, and
                // so do the elements of cloned arrays and lists. Unity's Instantiate gives the
                // copy its own instances of those.
                field.SetValue(target, value);
            }
        }
    }
}
