/*
 * Stand-in for the Unity engine (UnityEngine.dll), not the engine itself: plain classes with the
 * members the plugin calls, so the plugin builds and runs outside a game. This file holds the object
 * model (Object, GameObject, Transform, Component, Behaviour, MonoBehaviour), the frame loop that the
 * host drives (EngineLoop), coroutines, Time, Input and Random. A destroyed object compares equal to
 * null, as in Unity; Destroy takes effect at the end of the frame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private static int _nextId;
        private readonly int _id = System.Threading.Interlocked.Increment(ref _nextId);
        internal bool destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static void Destroy(Object obj) { if (obj != null) EngineLoop.QueueDestroy(obj); }

        /// <summary>Moves a root GameObject into the scene that is never unloaded.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // A child target moves its whole root hierarchy here; Unity only accepts root objects,
            // or components on them, and warns for a child.
            if (go != null) go.transform.root.gameObject.MoveToScene(SceneManager.DontDestroyScene);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var clone = CloneObject(original);
            if (clone is GameObject go) go.transform.SetParent(parent);
            return clone;
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = CloneObject(original);
            if (clone is GameObject go) { go.transform.position = position; go.transform.rotation = rotation; }
            return clone;
        }

        private static T CloneObject<T>(T original) where T : Object
        {
            if (original is GameObject go) return (T)(Object)go.CloneHierarchy(null, "(Clone)");
            if (original is Component c) return (T)(Object)c.gameObject.CloneHierarchy(null, "(Clone)").GetComponent(c.GetType());
            throw new ArgumentException("This stand-in instantiates GameObjects and Components only.");
        }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;
    }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner != null ? owner.name : base.name; set { if (owner != null) owner.name = value; } }
        public bool TryGetComponent<T>(out T component) => owner.TryGetComponent(out component);
        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && !destroyed) EngineLoop.SendMessage(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => routine.done = true;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingOn;
        internal int yieldFrame;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal SceneData sceneData;
        public Transform transform { get; }
        public Scene scene => new Scene { data = sceneData };

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, SceneManager.ActiveScene) { }
        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        /// <summary>An object in the given scene, or in none (an asset) when scene is null.</summary>
        internal GameObject(string name, SceneData scene)
        {
            this.name = name;
            transform = new Transform { owner = this };
            components.Add(transform);
            sceneData = scene;
            scene?.roots.Add(this);
        }

        public Component AddComponent(Type componentType)
        {
            var c = (Component)Activator.CreateInstance(componentType, true);
            c.owner = this;
            components.Add(c);
            if (c is ParticleSystem && !TryGetComponent<ParticleSystemRenderer>(out _)) AddComponent(typeof(ParticleSystemRenderer));
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (var c in components) if (c is T t) results.Add(t);
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            // includeInactive is ignored, so every descendant is searched; Unity skips inactive
            // objects when it is false.
            CollectInChildren(typeof(T), results);
        }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var results = new List<Component>();
            CollectInChildren(type, results);
            return results.ToArray();
        }

        private void CollectInChildren<T>(Type type, List<T> results)
        {
            foreach (var c in components) if (type.IsInstanceOfType(c)) results.Add((T)(object)c);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.CollectInChildren(type, results);
        }

        internal void MoveToScene(SceneData target)
        {
            if (transform.parent == null) { sceneData?.roots.Remove(this); target?.roots.Add(this); }
            sceneData = target;
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.MoveToScene(target);
        }

        /// <summary>Copies this object, its components (field by field) and its children.</summary>
        internal GameObject CloneHierarchy(Transform parent, string suffix)
        {
            var clone = new GameObject(name + suffix, parent == null ? SceneManager.ActiveScene : null);
            if (parent != null) clone.transform.SetParent(parent);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            foreach (var c in components)
            {
                if (c is Transform) continue;
                var copy = clone.AddComponentCopy(c);
                // Awake and OnEnable run as each component is copied, before the children are
                // cloned; Unity runs them only once the whole cloned hierarchy exists.
                if (copy is MonoBehaviour mb) EngineLoop.Register(mb);
            }
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.CloneHierarchy(clone.transform, "");
            return clone;
        }

        private Component AddComponentCopy(Component source)
        {
            var copy = (Component)Activator.CreateInstance(source.GetType(), true);
            // Every instance field is copied as it stands, serialized or not, so references to
            // objects inside the copied hierarchy still point at the originals; Unity copies
            // serialized fields only and redirects such references to the clones.
            for (var t = source.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (t != typeof(Component) && t != typeof(Behaviour)) f.SetValue(copy, f.GetValue(source));
            copy.owner = this;
            components.Add(copy);
            return copy;
        }
    }

    public class Transform : Component
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>World position: the parent's position plus the local one (this stand-in composes
        /// translation only).</summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>Rotation is kept per transform; this stand-in does not compose it.</summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }

        public Transform parent { get => _parent; set => SetParent(value); }
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];

        /// <summary>
        /// localPosition is kept, so the world position moves with the new parent; Unity's
        /// SetParent(Transform) keeps the world position and recomputes the local one.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            if (_parent == newParent) return;
            if (_parent != null) _parent._children.Remove(this);
            else gameObject.sceneData?.roots.Remove(gameObject);
            _parent = newParent;
            if (newParent != null)
            {
                newParent._children.Add(this);
                gameObject.sceneData = null;
                gameObject.MoveToScene(newParent.gameObject.sceneData);
            }
            else gameObject.sceneData?.roots.Add(gameObject);
        }

        /// <summary>Follows a slash-separated path of child names below this transform.</summary>
        public Transform Find(string n)
        {
            Transform current = this;
            foreach (var seg in n.Split('/'))
            {
                Transform next = null;
                foreach (var c in current._children) if (c.name == seg) { next = c; break; }
                if (next == null) return null;
                current = next;
            }
            return current;
        }

        internal void Detach()
        {
            if (_parent != null) _parent._children.Remove(this);
            else gameObject.sceneData?.roots.Remove(gameObject);
        }
    }

    /// <summary>
    /// The frame loop the host drives. Frame advances Time by 1/60 s, runs Update on every enabled
    /// behaviour, steps coroutines, then ends the objects Destroy'd during the frame. Frames are paced
    /// to real time (60 per second) so work on other threads keeps the pace it has in a game.
    /// </summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;
        private static readonly List<MonoBehaviour> _behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<Object> _destroyQueue = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> _messages = new Dictionary<(Type, string), MethodInfo>();
        private static readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();
        private static double _lastFrameAt = double.NegativeInfinity;

        public static void RunFrames(int count) { for (int i = 0; i < count; i++) Frame(); }

        public static void Frame()
        {
            double wait = _lastFrameAt + FrameSeconds - _clock.Elapsed.TotalSeconds;
            if (wait > 0) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
            _lastFrameAt = _clock.Elapsed.TotalSeconds;
            Time.Advance(FrameSeconds);
            Input.BeginFrame();
            foreach (var mb in _behaviours.ToArray())
                if (!mb.destroyed && mb.enabled) SendMessage(mb, "Update");
            foreach (var co in _coroutines.ToArray()) StepCoroutine(co);
            _coroutines.RemoveAll(c => c.done);
            DestroyQueuedNow();
            Input.EndFrame();
        }

        internal static void DestroyQueuedNow()
        {
            var doomed = _destroyQueue.ToArray();
            _destroyQueue.Clear();
            foreach (var o in doomed) DestroyNow(o);
        }

        /// <summary>AddComponent runs Awake, then OnEnable while the behaviour is enabled.</summary>
        internal static void Register(MonoBehaviour mb)
        {
            _behaviours.Add(mb);
            mb.awoken = true;
            SendMessage(mb, "Awake");
            if (mb.enabled && !mb.destroyed) SendMessage(mb, "OnEnable");
        }

        internal static void SendMessage(Behaviour target, string message)
        {
            var type = target.GetType();
            if (!_messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _messages[(type, message)] = method;
            }
            try { method?.Invoke(target, null); }
            catch (TargetInvocationException e) { Console.Error.WriteLine($"Exception in {type.Name}.{message}: {e.InnerException}"); }
        }

        internal static void QueueDestroy(Object o) { if (!_destroyQueue.Contains(o)) _destroyQueue.Add(o); }

        private static void DestroyNow(Object o)
        {
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyNow(go.transform.GetChild(i).gameObject);
                foreach (var c in go.components.ToArray()) DestroyNow(c);
                go.transform.Detach();
            }
            else if (o is Component c)
            {
                if (c is MonoBehaviour mb)
                {
                    if (mb.enabled) SendMessage(mb, "OnDisable");
                    SendMessage(mb, "OnDestroy");
                    _behaviours.Remove(mb);
                }
                c.gameObject.components.Remove(c);
            }
            else if (o is AssetBundle ab) ab.Unload(false);
            o.destroyed = true;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            Advance(co);
            if (!co.done) _coroutines.Add(co);
            return co;
        }

        /// <summary>Runs the coroutine until it yields something to wait for. A yielded IEnumerator runs
        /// nested, as in Unity.</summary>
        private static void Advance(Coroutine co)
        {
            while (true)
            {
                var top = co.stack.Peek();
                if (!top.MoveNext())
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                if (top.Current is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.waitingOn = top.Current;
                co.yieldFrame = Time.frameCount;
                if (co.waitingOn is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        private static void StepCoroutine(Coroutine co)
        {
            if (co.done) return;
            if (co.owner == null) { co.done = true; return; }
            if (Time.frameCount <= co.yieldFrame) return;
            switch (co.waitingOn)
            {
                case WaitForSeconds _ when Time.time < co.resumeAt: return;
                case AsyncOperation op when !op.isDone: return;
                case Coroutine other when !other.done: return;
            }
            Advance(co);
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        /// <summary>Follows the frame clock here, so it is as repeatable as Time.time.</summary>
        public static float realtimeSinceStartup { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt;
            time += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> _pending = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        /// <summary>Host side: the key goes down during the next frame.</summary>
        public static void PressKey(KeyCode key) { lock (_pending) _pending.Add(key); }

        internal static void BeginFrame() { lock (_pending) { _down.UnionWith(_pending); _pending.Clear(); } }
        internal static void EndFrame() => _down.Clear();
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Clear, Return, Pause, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter,
        UpArrow, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock, CapsLock, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        BackQuote, Minus, Equals, LeftBracket, RightBracket, Backslash, Semicolon, Quote, Comma, Period, Slash,
        Mouse0, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6
    }

    public static class Random
    {
        private static readonly System.Random _rng = new System.Random();
        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return both 0 and 1.
        /// </summary>
        public static float value { get { lock (_rng) return (float)_rng.NextDouble(); } }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) => value < 0f ? 0f : value > 1f ? 1f : value;
    }
}
