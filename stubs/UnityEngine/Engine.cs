// Stand-in of the Unity engine (UnityEngine), not the engine: the types and members the plug-in
// uses, with just enough life for its code to run. GameObjects hold components; Awake, Start,
// Update and OnDestroy are called by name as the engine does; Engine.Frame runs one frame on a
// clock the host steps (Time, Update, coroutines and their yield instructions); Instantiate,
// Destroy and FindObjectsByType work on a registry of live objects; Random is a seeded generator
// whose state can be read and set. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string m_objectName = "";
        internal bool m_destroyed;

        public virtual string name { get => m_objectName; set => m_objectName = value; }

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => ReferenceEquals(this, o);
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;

        /// <summary>A copy of a GameObject with copies of its components (a component gives the copy's
        /// component of its type); the copy is live and its components wake.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) throw new ArgumentException("Instantiate needs a GameObject or a Component");
            var copy = new GameObject(source.name + "(Clone)", active: false);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (Component c in source.m_components)
            {
                if (c is Transform) continue;
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = copy;
                clone.m_destroyed = clone.m_awoken = clone.m_started = false;
                copy.m_components.Add(clone);
            }
            copy.SetActive(true);
            if (original is GameObject) return copy as T;
            return copy.m_components.FirstOrDefault(c => c.GetType() == original.GetType()) as T;
        }

        public static void Destroy(Object o)
        {
            if (Dead(o)) return;
            if (o is GameObject go)
            {
                foreach (Component c in go.m_components.ToArray()) Destroy(c);
                go.m_destroyed = true;
                Engine.s_objects.Remove(go);
                return;
            }
            o.m_destroyed = true;
            if (o is Component comp)
            {
                if (comp.m_awoken) Engine.Call(comp, "OnDestroy");
                comp.gameObject?.m_components.Remove(comp);
            }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => Engine.s_objects.Where(g => g.activeSelf && !g.m_destroyed)
                .SelectMany(g => g.m_components.Cast<Object>().Prepend(g)).OfType<T>().Where(x => x).ToArray();
    }

    public enum FindObjectsSortMode { None }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        public Transform transform { get; }
        public bool activeSelf { get; private set; }

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool active)
        {
            this.name = name;
            activeSelf = active;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            Engine.s_objects.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, nonPublic: true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeSelf) Engine.Awake(c);
            return c;
        }

        /// <summary>A GameObject made inactive (a prefab) is left out of frames and searches; its components
        /// wake when it is activated.</summary>
        public void SetActive(bool on)
        {
            activeSelf = on;
            if (on) foreach (Component c in m_components.ToArray()) if (!c.m_awoken) Engine.Awake(c);
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_components) if (!c.m_destroyed && c is T t) return t;
            return default;
        }

        public T[] GetComponentsInChildren<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
    }

    public class Component : Object
    {
        internal bool m_awoken, m_started;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            Engine.s_coroutines.Add(c);
            c.Step();
            return c;
        }

        /// <summary>Calls the named method once after the given seconds of game time.</summary>
        public void Invoke(string methodName, float time) => StartCoroutine(Later(methodName, time, 0f));

        /// <summary>Calls the named method after the given seconds, then every repeatRate seconds.</summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate) => StartCoroutine(Later(methodName, time, repeatRate));

        IEnumerator Later(string methodName, float time, float repeatRate)
        {
            yield return new WaitForSeconds(time);
            Engine.Call(this, methodName);
            while (repeatRate > 0f)
            {
                yield return new WaitForSeconds(repeatRate);
                Engine.Call(this, methodName);
            }
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Sprite : Object { }
    public class Camera : Behaviour { public float fieldOfView = 60f; }
    public class Rigidbody : Component { public Vector3 position; public Vector3 linearVelocity; }
    public class Renderer : Component { public bool enabled = true; public Bounds bounds; }
    public class ParticleSystemRenderer : Renderer { }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public void Encapsulate(Bounds b)
        {
            Vector3 min = Min(center - size * 0.5f, b.center - b.size * 0.5f), max = Max(center + size * 0.5f, b.center + b.size * 0.5f);
            center = (min + max) * 0.5f; size = max - min;
        }
        static Vector3 Min(Vector3 a, Vector3 b) => new(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        static Vector3 Max(Vector3 a, Vector3 b) => new(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float m_seconds; public WaitForSeconds(float seconds) => m_seconds = seconds; }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float m_seconds; public WaitForSecondsRealtime(float seconds) => m_seconds = seconds; }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    /// <summary>A running coroutine: a stack of enumerators, the innermost one running, and what it waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new();
        float m_untilTime = float.MinValue, m_untilReal = float.MinValue;
        long m_untilFrame;
        internal bool m_endOfFrame, m_done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_stack.Push(routine); }

        internal bool Ready => Engine.s_frame >= m_untilFrame && Time.time >= m_untilTime && Time.realtimeSinceStartup >= m_untilReal;

        /// <summary>Runs the innermost enumerator to its next yield; a yielded enumerator runs nested at once,
        /// and its caller goes on when it ends.</summary>
        internal void Step()
        {
            m_endOfFrame = false;
            while (m_stack.Count > 0)
            {
                if (!m_owner) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: m_stack.Push(nested); continue;
                    case WaitForSeconds w: m_untilTime = Time.time + w.m_seconds; return;
                    case WaitForSecondsRealtime w: m_untilReal = Time.realtimeSinceStartup + w.m_seconds; return;
                    case WaitForEndOfFrame: m_endOfFrame = true; return;
                    default: m_untilFrame = Engine.s_frame + 1; return; // null and the rest: the next frame
                }
            }
            m_done = true;
        }
    }

    /// <summary>The stand-in's frame loop, stepped by the host (the example or a test).</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> s_objects = new();
        internal static readonly List<Coroutine> s_coroutines = new();
        internal static long s_frame;
        static readonly Dictionary<(Type, string), MethodInfo> s_methods = new();

        /// <summary>One frame: the clock moves by dt, behaviours start and update, coroutines go on.</summary>
        public static void Frame(float dt)
        {
            s_frame++;
            Time.deltaTime = dt;
            Time.time += dt;
            Time.realtimeSinceStartup += dt;
            foreach (MonoBehaviour b in s_objects.ToArray().Where(g => g.activeSelf && !g.m_destroyed)
                         .SelectMany(g => g.m_components.OfType<MonoBehaviour>()).ToArray())
            {
                if (!b || !b.enabled || !b.m_awoken) continue;
                if (!b.m_started) { b.m_started = true; Call(b, "Start"); }
                if (b) Call(b, "Update");
            }
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_done && !c.m_endOfFrame && c.Ready) Guard(c.Step);
            foreach (Coroutine c in s_coroutines.ToArray())
                if (!c.m_done && c.m_endOfFrame) Guard(c.Step);
            s_coroutines.RemoveAll(c => c.m_done);
        }

        /// <summary>Frames of dt until the given seconds have passed or the application quits.</summary>
        public static void Run(float seconds, float dt = 0.05f)
        {
            for (float t = 0f; t < seconds && !Application.quitting; t += dt) Frame(dt);
        }

        internal static void Awake(Component c)
        {
            c.m_awoken = true;
            Call(c, "Awake");
        }

        /// <summary>Calls a lifecycle method by name, private ones included, as the engine does; an exception
        /// is logged and the frame goes on.</summary>
        internal static void Call(Component c, string method)
        {
            Type type = c.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = m;
            }
            if (m != null) Guard(() => m.Invoke(c, null));
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (Exception e)
            {
                Exception inner = e is TargetInvocationException { InnerException: { } i } ? i : e;
                Application.Log(LogType.Exception, inner.GetType().Name + ": " + inner.Message, inner.StackTrace ?? "");
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static bool runInBackground { get; set; }
        /// <summary>Set by Quit: the host stops running frames.</summary>
        public static bool quitting { get; private set; }
        public static void Quit() => quitting = true;

        internal static void Log(LogType type, string condition, string stackTrace)
        {
            Console.Error.WriteLine($"[{type}] {condition}");
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    /// <summary>There is no renderer here, so no screenshot is taken.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename) { }
    }

    /// <summary>Xorshift128, seeded; its state can be read and set.</summary>
    public static class Random
    {
        [Serializable]
        public struct State { internal uint s0, s1, s2, s3; }

        static State s_state = Seeded(0);
        public static State state { get => s_state; set => s_state = value; }

        public static void InitState(int seed) => s_state = Seeded(seed);

        static State Seeded(int seed)
        {
            var s = new State { s0 = (uint)seed };
            s.s1 = s.s0 * 1812433253u + 1u;
            s.s2 = s.s1 * 1812433253u + 1u;
            s.s3 = s.s2 * 1812433253u + 1u;
            return s;
        }

        static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1; s_state.s1 = s_state.s2; s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>0 to 1, both included.</summary>
        public static float value => (Next() & 0x7FFFFF) / (float)0x7FFFFF;
        public static float Range(float min, float max) => min + (max - min) * value;
        /// <summary>min included, max excluded.</summary>
        public static int Range(int min, int max) => max <= min ? min : min + (int)(Next() % (uint)(max - min));
        public static Vector2 insideUnitCircle
        {
            get
            {
                while (true)
                {
                    var v = new Vector2(Range(-1f, 1f), Range(-1f, 1f));
                    if (v.magnitude <= 1f) return v;
                }
            }
        }
    }
}
