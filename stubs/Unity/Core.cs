/*
 * Stand-in for the Unity engine's object model: Object (a destroyed object equals null), GameObject,
 * Component, Behaviour, MonoBehaviour with its messages and coroutines, ScriptableObject,
 * Instantiate of a prefab hierarchy, Destroy at frame end, FindObjectOfType, Resources and Time.
 * EngineHost.Step is the frame the host's part runs: fixed steps of 0.02 s (FixedUpdate, then
 * physics), Start, Update, coroutines, LateUpdate, the canvas update and end-of-frame coroutines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        DontUnloadUnusedAsset = 32,
    }

    public class Object
    {
        /// <summary>Every object not yet destroyed, in creation order.</summary>
        internal static readonly List<Object> Live = new List<Object>();

        private string _name = "";
        internal bool Destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public string name
        {
            get => _name;
            set => _name = value ?? "";
        }

        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.Destroyed, bNull = (object)b == null || b.Destroyed;
            if ((object)a == null || (object)b == null) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj)
        {
            if (obj != null) EngineHost.DestroyQueue.Add(obj);
        }

        /// <summary>
        /// Empty in this stub, so the call keeps nothing. Unity moves the object's root into a
        /// scene that survives later scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (Object o in Live)
                if (o is T t && !o.Destroyed && (!(o is Component c) || c.gameObject.activeInHierarchy)
                    && !(o is GameObject)) return t;
            return null;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        /// <summary>
        /// Copies a GameObject with its whole hierarchy (references inside it point at the copies),
        /// or a component's GameObject, or any other object field by field.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            if (original is Component comp) return Instantiate(comp.gameObject).GetComponent(comp.GetType());
            if (original is GameObject go)
            {
                var map = new Dictionary<Object, Object>();
                GameObject copy = go.CloneTree(map, null);
                foreach (Object made in map.Values) RemapFields(made, map);
                copy.name = go.name + "(Clone)";
                if (copy.activeInHierarchy) copy.Activate(false, true);
                return copy;
            }
            // A plain object is copied here with MemberwiseClone, so arrays, lists and other
            // reference fields stay shared with the original. Unity copies the object's serialized
            // data instead, so the clone gets its own arrays and lists.
            var clone = original.Copy();
            clone.Register();
            clone.name = original.name + "(Clone)";
            return clone;
        }

        internal Object Copy() => (Object)MemberwiseClone();

        internal void Register()
        {
            Destroyed = false;
            Live.Add(this);
        }

        private static void RemapFields(Object made, Dictionary<Object, Object> map)
        {
            for (Type t = made.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (f.GetValue(made) is Object o && map.TryGetValue(o, out Object copy) && !f.IsInitOnly)
                        f.SetValue(made, copy);
        }

        internal virtual void OnDestroyed()
        {
            Destroyed = true;
            Live.Remove(this);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            // This stub sends no Awake or OnEnable to the new object. Unity calls both on a
            // ScriptableObject as CreateInstance makes it.
            var o = (T)Activator.CreateInstance(typeof(T), true);
            o.name = "";
            return o;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            Attach(rect ? new RectTransform() : new Transform());
            foreach (Type t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public Transform transform => (Transform)Components[0];
        public int layer { get; set; }
        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
            => _activeSelf && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (value == _activeSelf) return;
            bool before = activeInHierarchy;
            _activeSelf = value;
            if (before != activeInHierarchy) Activate(before, activeInHierarchy);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable down the hierarchy after a change.</summary>
        internal void Activate(bool before, bool after)
        {
            if (before == after) return;
            foreach (Transform t in transform.SelfAndDescendants().ToList())
            {
                GameObject g = t.gameObject;
                if (!ChainActive(t)) continue;
                foreach (Component c in g.Components.ToList())
                    if (c is MonoBehaviour mb)
                    {
                        if (after) mb.Wake();
                        else if (mb.enabled && mb.Awoken) mb.Send("OnDisable");
                    }
            }
        }

        /// <summary>True when every object from t up to this one is active in itself.</summary>
        private bool ChainActive(Transform t)
        {
            for (; t != null && t != transform; t = t.parent)
                if (!t.gameObject._activeSelf) return false;
            return true;
        }

        internal void Attach(Component c)
        {
            c.go = this;
            Components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                var rt = new RectTransform();
                rt.go = this;
                rt.CopyFrom(transform);
                Components[0].OnDestroyed();
                Components[0] = rt;
                return rt;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour mb && activeInHierarchy) mb.Wake();
            return c;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault(c => ((Object)(object)c) != null);
        public Component GetComponent(Type t) => Components.FirstOrDefault(c => t.IsInstanceOfType(c) && c != null);
        public T[] GetComponents<T>() => Components.OfType<T>().Where(c => ((Object)(object)c) != null).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>Copies this object, its components and children, recording each copy in map.</summary>
        internal GameObject CloneTree(Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(name) { layer = layer, _activeSelf = _activeSelf };
            map[this] = copy;
            copy.Components[0].OnDestroyed();
            foreach (Component c in Components)
            {
                var cc = (Component)c.Copy();
                cc.Register();
                cc.go = copy;
                if (cc is Transform ct) ct.ResetChildren();
                if (cc is MonoBehaviour mb) mb.ResetState();
                copy.Components.Add(cc);
                map[c] = cc;
            }
            if (parent != null) copy.transform.SetParentRaw(parent);
            else copy.transform.SetParentRaw(null);
            foreach (Transform child in transform) child.gameObject.CloneTree(map, copy.transform);
            return copy;
        }

        internal override void OnDestroyed()
        {
            Transform own = transform;
            foreach (Transform child in own.Cast<Transform>().ToList()) child.gameObject.OnDestroyed();
            foreach (Component c in Components.Skip(1).ToList()) c.OnDestroyed();
            own.SetParentRaw(null);
            own.OnDestroyed();
            base.OnDestroyed();
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public new string name
        {
            get => go != null ? go.name : base.name;
            set
            {
                if (go != null) go.name = value;
                else base.name = value;
            }
        }

        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal override void OnDestroyed()
        {
            if (go != null && !go.Destroyed)
            {
                if (this is MonoBehaviour mb) mb.Teardown(go.activeInHierarchy);
                go.Components.Remove(this);
            }
            base.OnDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy && mb.Awoken)
                    mb.Send(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && go != null && go.activeInHierarchy;
    }

    public sealed class Coroutine
    {
        internal readonly IEnumerator Routine;
        internal readonly MonoBehaviour Owner;
        internal bool EndOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routine = routine;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();

        internal bool Awoken;
        internal bool Started;

        internal void ResetState()
        {
            Awoken = false;
            Started = false;
        }

        internal void Wake()
        {
            if (!Awoken)
            {
                Awoken = true;
                All.Add(this);
                Send("Awake");
            }
            if (enabled && go.activeInHierarchy && !Destroyed) Send("OnEnable");
        }

        internal void Teardown(bool wasActive)
        {
            if (Destroyed || !Awoken) return;
            if (wasActive && enabled) Send("OnDisable");
            Send("OnDestroy");
            All.Remove(this);
            EngineHost.Coroutines.RemoveAll(c => c.Owner == this);
        }

        /// <summary>Calls a message method by name, private ones included, as Unity does.</summary>
        internal void Send(string message, params object[] args)
        {
            MethodInfo m = Find(GetType(), message, args.Length);
            if (m == null) return;
            try
            {
                m.Invoke(this, args);
            }
            catch (TargetInvocationException e)
            {
                // Here an exception from a message is written to standard output and the frame
                // goes on. Unity also keeps running, but reports the exception through its own
                // log.
                Console.WriteLine($"[Unity] Exception in {GetType().Name}.{message}: {e.InnerException}");
            }
        }

        internal bool Has(string message) => Find(GetType(), message, 0) != null;

        private static MethodInfo Find(Type type, string name, int args)
        {
            if (Methods.TryGetValue((type, name + args), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type t = type; t != null && m == null; t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == args);
            return Methods[(type, name + args)] = m;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            EngineHost.Coroutines.Add(c);
            EngineHost.Advance(c);
            return c;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
            => Object.Live.OfType<T>().Where(o => !o.Destroyed).ToArray();
    }

    /// <summary>The player loop, run by the host's part one frame at a time.</summary>
    public static class EngineHost
    {
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static float _fixedTime;

        /// <summary>Runs one frame of the given length.</summary>
        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            float target = Time.time + deltaTime;
            foreach (MonoBehaviour mb in Active()) StartOnce(mb);
            // Nothing limits how many fixed steps one frame may run. For example, Step(0.05) runs
            // steps at 0.02 and 0.04 and carries the remaining 0.01 into the next frame, and a
            // very long frame runs as many steps as fit. Unity caps this catch-up with
            // Time.maximumDeltaTime.
            while (_fixedTime + Time.fixedDeltaTime <= target + 1e-5f)
            {
                _fixedTime += Time.fixedDeltaTime;
                Time.time = _fixedTime;
                Time.deltaTime = Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Active()) mb.Send("FixedUpdate");
                Physics.Simulate(Time.fixedDeltaTime);
            }
            Time.time = target;
            Time.deltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (MonoBehaviour mb in Active()) StartOnce(mb);
            foreach (MonoBehaviour mb in Active()) mb.Send("Update");
            foreach (Coroutine c in Coroutines.ToList())
                if (!c.EndOfFrame) Advance(c);
            foreach (MonoBehaviour mb in Active()) mb.Send("LateUpdate");
            FlushDestroyed();
            UI.CanvasUpdateRegistry.Rebuild();
            foreach (Coroutine c in Coroutines.ToList())
                if (c.EndOfFrame) Advance(c);
            FlushDestroyed();
        }

        private static void StartOnce(MonoBehaviour mb)
        {
            if (mb.Started) return;
            mb.Started = true;
            mb.Send("Start");
        }

        private static List<MonoBehaviour> Active()
            => MonoBehaviour.All.Where(m => !m.Destroyed && m.isActiveAndEnabled).ToList();

        /// <summary>Runs a coroutine to its next yield; it ends with its owner or its owner's object.</summary>
        internal static void Advance(Coroutine c)
        {
            if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy || !c.Routine.MoveNext())
            {
                Coroutines.Remove(c);
                return;
            }
            // Any value other than WaitForEndOfFrame resumes the coroutine on the next frame,
            // after Update. That includes a yielded Coroutine or enumerator. Unity waits for a
            // yielded coroutine to finish before resuming.
            c.EndOfFrame = c.Routine.Current is WaitForEndOfFrame;
        }

        private static void FlushDestroyed()
        {
            while (DestroyQueue.Count > 0)
            {
                Object o = DestroyQueue[0];
                DestroyQueue.RemoveAt(0);
                if (o.Destroyed) continue;
                // Destroying a Transform destroys its whole GameObject in this stub. Unity refuses
                // to destroy a Transform and logs an error instead.
                if (o is Transform t) o = t.gameObject;
                o.OnDestroyed();
            }
        }
    }
}
