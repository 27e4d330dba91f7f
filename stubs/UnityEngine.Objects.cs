// Stand-in for the Unity engine's object model (a plain stand-in: no rendering, no physics engine).
// Objects, components and MonoBehaviours live in one flat scene; Engine.RunFrame plays the engine's
// frame loop: it advances Time, calls Update on every live behaviour, then steps the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int s_lastInstanceId;
        private int m_instanceId = ++s_lastInstanceId;
        private string m_name = string.Empty;
        internal bool m_isDestroyed;

        public virtual string name { get => m_name; set => m_name = value; }

        public int GetInstanceID() => m_instanceId;

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_isDestroyed;
            bool bNull = b is null || b.m_isDestroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_isDestroyed;

        public override int GetHashCode() => m_instanceId;

        internal Object CopyWithNewId()
        {
            Object copy = (Object)MemberwiseClone();
            copy.m_instanceId = ++s_lastInstanceId;
            return copy;
        }

        /// <summary>An independent copy of the object and its components, named "name(Clone)".</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.m_activeSelf = original.m_activeSelf;
            foreach (Component component in original.m_components)
            {
                if (component is Transform)
                    continue;
                Component clone = (Component)component.CopyWithNewId();
                clone.gameObject = copy;
                clone.OnCopied();
                copy.m_components.Add(clone);
            }
            foreach (MonoBehaviour behaviour in copy.m_components.OfType<MonoBehaviour>().ToList())
                Engine.CallMessage(behaviour, "Awake");
            return copy;
        }

        /// <summary>Destroys a GameObject with its children and components, or a single component.
        /// Each destroyed behaviour's OnDestroy is called.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            if (obj is GameObject go)
            {
                foreach (GameObject child in Engine.s_objects.Where(o => o.transform.parent == go.transform).ToList())
                    Destroy(child);
                foreach (Component component in go.m_components)
                {
                    component.m_isDestroyed = true;
                    if (component is MonoBehaviour behaviour)
                        Engine.CallMessage(behaviour, "OnDestroy");
                }
                Engine.s_objects.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                if (component is MonoBehaviour behaviour)
                    Engine.CallMessage(behaviour, "OnDestroy");
            }
            obj.m_isDestroyed = true;
        }

        /// <summary>Every component of type T on the live, active objects of the scene.</summary>
        public static T[] FindObjectsOfType<T>() where T : Component
        {
            return Engine.s_objects.Where(o => o.activeInHierarchy).SelectMany(o => o.m_components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            Transform t = new Transform();
            t.gameObject = this;
            m_components.Add(t);
            Engine.s_objects.Add(this);
        }

        public Transform transform => (Transform)m_components[0];

        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => m_activeSelf = value;

        /// <summary>Adds the component and, as the engine does, calls its Awake at once.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            component.gameObject = this;
            m_components.Add(component);
            if (component is MonoBehaviour behaviour)
                Engine.CallMessage(behaviour, "Awake");
            return component;
        }

        /// <summary>T may be an interface, such as the game's Hoverable.</summary>
        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>() where T : class
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>() where T : class => gameObject.GetComponentInParent<T>();

        /// <summary>Called on the copy that Instantiate makes, for state that must not be shared.</summary>
        internal virtual void OnCopied()
        {
        }
    }

    /// <summary>World position and rotation, and the link to the parent in the hierarchy.</summary>
    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent;
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine at once up to its first yield; the frame loop steps it from there.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (coroutine.Step())
                Engine.s_coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>An axis-aligned box collider of the given size around its object's position.
    /// An inactive collider reports bounds of zero extent, as a disabled collider does.</summary>
    public class Collider : Component
    {
        public Vector3 size = Vector3.one;

        public Bounds bounds => new Bounds(transform.position, gameObject.activeInHierarchy ? size : Vector3.zero);
    }

    public static class Physics
    {
        /// <summary>Every live, active collider whose bounds reach into the sphere.</summary>
        public static Collider[] OverlapSphere(Vector3 position, float radius)
        {
            return Object.FindObjectsOfType<Collider>().Where(c =>
            {
                Bounds b = c.bounds;
                Vector3 closest = new Vector3(
                    Mathf.Clamp(position.x, b.min.x, b.max.x),
                    Mathf.Clamp(position.y, b.min.y, b.max.y),
                    Mathf.Clamp(position.z, b.min.z, b.max.z));
                return (closest - position).sqrMagnitude <= radius * radius;
            }).ToArray();
        }
    }

    public sealed class Coroutine
    {
        private readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        private float m_resumeTime;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
        }

        internal bool IsWaiting => Time.time < m_resumeTime;

        /// <summary>Runs to the next yield; false once the routine has ended or its owner is gone.</summary>
        internal bool Step()
        {
            if (m_owner == null || !m_routine.MoveNext())
                return false;
            if (m_routine.Current is WaitForSeconds wait)
                m_resumeTime = Time.time + wait.m_seconds;
            return m_owner != null;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public class Sprite : Object
    {
    }

    public static class Time
    {
        private static readonly System.Diagnostics.Stopwatch s_clock = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>Game time: advanced by the frame loop only.</summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }

        /// <summary>Real time since the process started, whatever the game clock does.</summary>
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_keysDown = new HashSet<KeyCode>();

        /// <summary>True during the frame in which the key went down.</summary>
        public static bool GetKeyDown(KeyCode key) => s_keysDown.Contains(key);
    }

    /// <summary>The host's side of the engine: the frame loop and the keyboard.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Game seconds that one frame lasts.</summary>
        public static float FrameStep = 0.02f;

        /// <summary>Coroutines that have not ended yet.</summary>
        public static int RunningCoroutines => s_coroutines.Count;

        /// <summary>The key goes down in the next frame, and only in that one.</summary>
        public static void PressKey(KeyCode key) => Input.s_keysDown.Add(key);

        /// <summary>One frame: Time advances, Update runs on each live behaviour whose object is
        /// active, then each coroutine whose wait is over runs to its next yield.</summary>
        public static void RunFrame()
        {
            Time.deltaTime = FrameStep;
            Time.time += FrameStep;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour != null)
                    CallMessage(behaviour, "Update");
            }
            foreach (Coroutine coroutine in s_coroutines.ToList())
            {
                if (!coroutine.IsWaiting && !coroutine.Step())
                    s_coroutines.Remove(coroutine);
            }
            Input.s_keysDown.Clear();
        }

        /// <summary>Destroys every object of the scene and sets the game clock back to 0.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToList())
                Object.Destroy(go);
            s_coroutines.Clear();
            Input.s_keysDown.Clear();
            Time.time = 0f;
        }

        /// <summary>Calls the behaviour's own method of that name, private or public, if it has one.</summary>
        internal static void CallMessage(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!s_messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_messages[(type, message)] = method;
            }
            method?.Invoke(behaviour, null);
        }
    }
}
