// Stand-in for the Unity engine: Object (destroyed-is-null, Destroy at the end of the frame,
// Instantiate), Component, Behaviour, MonoBehaviour with its life cycle, the frame loop the host
// drives (StandInLoop), Time and Resources.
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
        private static int _lastId;
        /// <summary>Every object not yet destroyed, by instance id.</summary>
        internal static readonly Dictionary<int, Object> Live = new Dictionary<int, Object>();
        private static readonly List<Object> _destroyQueue = new List<Object>();

        private int _id;
        private string _name = "";
        internal bool _destroyed, _destroyQueued;

        public Object() { Register(); }

        private void Register()
        {
            _id = ++_lastId;
            Live[_id] = this;
        }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool Alive(Object o) => (object)o != null && !o._destroyed;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool la = Alive(a), lb = Alive(b);
            return la && lb ? ReferenceEquals(a, b) : la == lb;
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>Destroys the object at the end of the current frame (StandInLoop.Frame).</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj._destroyQueued) return;
            obj._destroyQueued = true;
            _destroyQueue.Add(obj);
        }

        /// <summary>No scenes are loaded in the stand-in, so nothing is ever unloaded.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() => MarkDestroyed();

        internal void MarkDestroyed()
        {
            _destroyed = true;
            Live.Remove(_id);
        }

        internal static void FlushDestroyQueue()
        {
            // Objects destroyed from OnDestroy join the queue and go in the same pass.
            while (_destroyQueue.Count > 0)
            {
                Object[] batch = _destroyQueue.ToArray();
                _destroyQueue.Clear();
                foreach (Object o in batch)
                    if (Alive(o)) o.DestroyNow();
            }
        }

        /// <summary>A copy of an asset (mesh, material, texture...) with its own id.</summary>
        internal virtual Object CloneAsset()
        {
            var copy = (Object)MemberwiseClone();
            copy._destroyQueued = false;
            copy.Register();
            return copy;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);

        /// <summary>
        /// A GameObject (or a component's GameObject) is copied with its whole hierarchy: the
        /// components' fields are copied by reflection, references into the copied hierarchy
        /// pointing to the copies, then Awake/OnEnable run on the active copies. The copy has no
        /// parent and takes the original's world pose.
        /// </summary>
        private static Object Clone(Object original)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null)
            {
                Object asset = original.CloneAsset();
                asset.name = original.name + "(Clone)";
                return asset;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject copy = GameObject.CloneHierarchy(source, map);
            copy.name = source.name + "(Clone)";
            Transform t = copy.transform, st = source.transform;
            t._localPosition = st.position;
            t._localRotation = st.rotation;
            if (copy.activeInHierarchy) copy.ActivationChanged(true);
            return map[original];
        }

        /// <summary>Shallow copy of the fields declared below stop (readonly and [NonSerialized] ones are left).</summary>
        internal static void CopyFields(object src, object dst, Type stop, Dictionary<Object, Object> map)
        {
            for (Type t = src.GetType(); t != null && t != stop; t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false))
                        f.SetValue(dst, Remap(f.GetValue(src), map));
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case Object o:
                    return map.TryGetValue(o, out Object c) ? c : o;
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(Remap(arr.GetValue(i), map), i);
                    return arr;
                case IList l when l.GetType().IsGenericType && typeof(Object).IsAssignableFrom(l.GetType().GetGenericArguments()[0]):
                    var list = (IList)Activator.CreateInstance(l.GetType());
                    foreach (object e in l) list.Add(Remap(e, map));
                    return list;
                default:
                    return value;
            }
        }
    }

    public class Component : Object
    {
        /// <summary>The GameObject a component is being added to, seen by its constructor.</summary>
        [ThreadStatic] internal static GameObject Adding;
        internal GameObject _go;

        public Component() { _go = Adding; }

        public GameObject gameObject => _go;
        public Transform transform => _go.transform;
        public override string name { get => _go != null ? _go.name : ""; set { if (_go != null) _go.name = value; } }

        public T GetComponent<T>() => _go.GetComponent<T>();
        public T[] GetComponents<T>() => _go.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _go.GetComponentInParent<T>(includeInactive);

        /// <summary>A destroyed component leaves its GameObject (a Transform can't be destroyed alone).</summary>
        internal override void DestroyNow()
        {
            if (this is Transform) return;
            if (this is MonoBehaviour mb && mb._awoken)
            {
                if (mb.enabled && _go.activeInHierarchy) mb.Call("OnDisable");
                mb.Call("OnDestroy");
            }
            _go._components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        /// <summary>Turning a MonoBehaviour on or off on an active object calls OnEnable / OnDisable.</summary>
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (this is MonoBehaviour mb && mb._awoken && !_destroyed && _go.activeInHierarchy)
                    mb.Call(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    /// <summary>
    /// Awake, OnEnable, Start, Update, LateUpdate, OnDisable and OnDestroy are found by name (any
    /// access, up the class chain) and called as Unity does; StandInLoop.Frame runs the per-frame
    /// ones.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        [NonSerialized] internal bool _awoken, _started;

        /// <summary>Runs when the object becomes active in the hierarchy: Awake the first time, then OnEnable.</summary>
        internal void Wake()
        {
            if (!_awoken)
            {
                _awoken = true;
                Call("Awake");
            }
            if (enabled && !_destroyed && _go.activeInHierarchy) Call("OnEnable");
        }

        internal bool Runs => !_destroyed && _awoken && enabled && _go.activeInHierarchy;

        internal void Call(string method)
        {
            MethodInfo m = Find(GetType(), method);
            if (m == null) return;
            try { m.Invoke(this, null); }
            catch (TargetInvocationException e) { StandInLoop.LogException(e.InnerException ?? e); }
        }

        private static MethodInfo Find(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            _methods[(type, name)] = found;
            return found;
        }
    }

    /// <summary>The frame loop (stand-in only): the host calls Frame once per frame.</summary>
    public static class StandInLoop
    {
        /// <summary>
        /// Advances Time; calls Start on the enabled MonoBehaviours of active objects that have
        /// not started, then Update and LateUpdate on the started ones; then ends the frame:
        /// clears the input edges, mouse delta and scroll, and destroys what Object.Destroy was
        /// given. Components added during a frame start in the next one.
        /// </summary>
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            MonoBehaviour[] all = MonoBehaviour.All.ToArray();
            foreach (MonoBehaviour b in all)
                if (!b._started && b.Runs) { b._started = true; b.Call("Start"); }
            foreach (MonoBehaviour b in all)
                if (b._started && b.Runs) b.Call("Update");
            foreach (MonoBehaviour b in all)
                if (b._started && b.Runs) b.Call("LateUpdate");
            Input.EndFrame();
            Object.FlushDestroyQueue();
            MonoBehaviour.All.RemoveAll(b => b._destroyed);
        }

        /// <summary>An exception thrown by a life-cycle method is printed and the frame goes on, as in Unity.</summary>
        internal static void LogException(Exception e) => System.Console.WriteLine("[Error  :     Unity] " + e);
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt;
            time += deltaTime;
        }
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not, oldest first.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Object.Live.Values.OfType<T>().OrderBy(o => o.GetInstanceID()).ToArray();
    }
}
