// Stand-in for the Unity engine: GameObject with its components and active state, and the
// Transform hierarchy with real local/world position, rotation and scale (RectTransform adds
// the UI layout values, held but not laid out).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// GameObject keeps its components and active flag and runs the MonoBehaviour callbacks when
    /// activation, parenting or destruction changes them. Transform keeps a parent link and a child
    /// list, and it gets world values by walking up that chain, so each world read costs one step
    /// per ancestor.
    /// </summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        private Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        /// <summary>Listing typeof(RectTransform) gives the object a RectTransform instead of a Transform.</summary>
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            _transform = (Transform)AddComponentCore(rect ? typeof(RectTransform) : typeof(Transform), false);
            foreach (Type t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => _transform;
        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => _activeSelf && ((object)_transform._parent == null || _transform._parent._go.activeInHierarchy);

        /// <summary>Activating wakes the components (Awake the first time, OnEnable); deactivating calls OnDisable.</summary>
        public void SetActive(bool value)
        {
            if (_activeSelf == value || _destroyed) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy) ActivationChanged(!was);
        }

        /// <summary>Runs the callbacks for this object and the descendants whose own active flag is on.</summary>
        internal void ActivationChanged(bool nowActive)
        {
            var nodes = new List<GameObject>();
            Gather(this, nodes, activeOnly: true);
            foreach (GameObject go in nodes)
                foreach (MonoBehaviour mb in go._components.OfType<MonoBehaviour>().ToArray())
                {
                    if (mb._destroyed) continue;
                    if (nowActive) mb.Wake();
                    else if (mb._awoken && mb.enabled) mb.Call("OnDisable");
                }
        }

        private static void Gather(GameObject go, List<GameObject> into, bool activeOnly)
        {
            into.Add(go);
            foreach (Transform child in go._transform._children)
                if (!activeOnly || child._go._activeSelf) Gather(child._go, into, activeOnly);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponentCore(typeof(T), true);
        public Component AddComponent(Type componentType) => AddComponentCore(componentType, true);

        /// <summary>Adds a component; Awake and OnEnable run at once if the object is active.</summary>
        internal Component AddComponentCore(Type type, bool wake)
        {
            if (type == null || type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
                throw new ArgumentException("AddComponent: " + type + " is not a component type.");
            // UI components live on a RectTransform, as Unity requires.
            if ((object)_transform != null && !(_transform is RectTransform)
                && (typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas) || type == typeof(UI.CanvasScaler)))
                MakeRectTransform();
            Component c;
            Component.Adding = this;
            try { c = (Component)Activator.CreateInstance(type, true); }
            finally { Component.Adding = null; }
            _components.Add(c);
            if (c is MonoBehaviour mb)
            {
                MonoBehaviour.All.Add(mb);
                if (wake && activeInHierarchy) mb.Wake();
            }
            return c;
        }

        private void MakeRectTransform()
        {
            Transform old = _transform;
            Component.Adding = this;
            var rt = new RectTransform();
            Component.Adding = null;
            rt._localPosition = old._localPosition;
            rt._localRotation = old._localRotation;
            rt._localScale = old._localScale;
            rt._parent = old._parent;
            if ((object)old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
            rt._children.AddRange(old._children);
            foreach (Transform child in rt._children) child._parent = rt;
            _components[_components.IndexOf(old)] = rt;
            _transform = rt;
            old.MarkDestroyed();
        }

        public T GetComponent<T>()
        {
            foreach (Component c in _components)
                if (c is T t) return t;
            return default;
        }

        public T[] GetComponents<T>() => _components.OfType<T>().ToArray();

        /// <summary>Depth first, this object included; inactive objects count only with includeInactive.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var nodes = new List<GameObject>();
            if (includeInactive || activeInHierarchy) Gather(this, nodes, activeOnly: !includeInactive);
            return nodes.SelectMany(go => go._components.OfType<T>()).ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            T[] found = GetComponentsInChildren<T>(includeInactive);
            return found.Length > 0 ? found[0] : default;
        }

        /// <summary>This object first, then up the parents; inactive objects count only with includeInactive.</summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; (object)t != null; t = t._parent)
            {
                if (!includeInactive && !t._go.activeInHierarchy) continue;
                T found = t._go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        /// <summary>OnDisable then OnDestroy on the whole hierarchy, which then leaves its parent.</summary>
        internal override void DestroyNow()
        {
            var nodes = new List<GameObject>();
            Gather(this, nodes, activeOnly: false);
            foreach (GameObject go in nodes)
                if (go.activeInHierarchy)
                    foreach (MonoBehaviour mb in go._components.OfType<MonoBehaviour>().ToArray())
                        if (mb._awoken && mb.enabled && !mb._destroyed) mb.Call("OnDisable");
            foreach (GameObject go in nodes)
                foreach (MonoBehaviour mb in go._components.OfType<MonoBehaviour>().ToArray())
                    if (mb._awoken && !mb._destroyed) mb.Call("OnDestroy");
            _transform._parent?._children.Remove(_transform);
            _transform._parent = null;
            foreach (GameObject go in nodes)
            {
                foreach (Component c in go._components) c.MarkDestroyed();
                go.MarkDestroyed();
            }
        }

        /// <summary>Builds the copy for Instantiate: objects, transforms and components, then their fields.</summary>
        internal static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            GameObject Build(GameObject s, Transform parent)
            {
                var c = new GameObject(s.name, s._transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
                c._activeSelf = s._activeSelf;
                map[s] = c;
                map[s._transform] = c._transform;
                c._transform._localPosition = s._transform._localPosition;
                c._transform._localRotation = s._transform._localRotation;
                c._transform._localScale = s._transform._localScale;
                if ((object)parent != null)
                {
                    c._transform._parent = parent;
                    parent._children.Add(c._transform);
                }
                foreach (Component sc in s._components)
                    if (!(sc is Transform)) map[sc] = c.AddComponentCore(sc.GetType(), false);
                foreach (Transform child in s._transform._children) Build(child._go, c._transform);
                return c;
            }

            GameObject root = Build(source, null);
            foreach (KeyValuePair<Object, Object> kv in map)
                if (kv.Key is Component sc)
                    CopyFields(sc, kv.Value, sc is Transform ? typeof(Transform) : typeof(Component), map);
            return root;
        }
    }

    public class Transform : Component
    {
        internal Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();
        internal Vector3 _localPosition;
        internal Quaternion _localRotation = Quaternion.identity;
        internal Vector3 _localScale = Vector3.one;

        protected Transform() { }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = Quaternion.Normalize(value); }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Vector3 position
        {
            get => (object)_parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = (object)_parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => (object)_parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => localRotation = (object)_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        /// <summary>The world scale along the object's own axes (exact unless a parent skews it).</summary>
        public Vector3 lossyScale
        {
            get
            {
                if ((object)_parent == null) return _localScale;
                Matrix4x4 m = localToWorldMatrix;
                Quaternion r = rotation;
                return new Vector3(
                    Vector3.Dot(r * Vector3.right, m.MultiplyVector(Vector3.right)),
                    Vector3.Dot(r * Vector3.up, m.MultiplyVector(Vector3.up)),
                    Vector3.Dot(r * Vector3.forward, m.MultiplyVector(Vector3.forward)));
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
                return (object)_parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.InverseTRS(_localPosition, _localRotation, _localScale);
                return (object)_parent == null ? local : local * _parent.worldToLocalMatrix;
            }
        }

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 p = _localPosition + _localRotation * Vector3.Scale(_localScale, position);
            return (object)_parent == null ? p : _parent.TransformPoint(p);
        }

        /// <summary>A zero scale component maps to zero instead of infinity.</summary>
        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 p = (object)_parent == null ? position : _parent.InverseTransformPoint(position);
            Vector3 q = Quaternion.Inverse(_localRotation) * (p - _localPosition);
            return new Vector3(Div(q.x, _localScale.x), Div(q.y, _localScale.y), Div(q.z, _localScale.z));
        }

        private static float Div(float a, float b) => b == 0f ? 0f : a / b;

        /// <summary>Directions are rotated only, not scaled.</summary>
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        /// <summary>
        /// Read-only here, while Unity's parent can also be set, which acts like SetParent with
        /// worldPositionStays true.
        /// </summary>
        public Transform parent => _parent;

        public Transform root
        {
            get
            {
                Transform t = this;
                while ((object)t._parent != null) t = t._parent;
                return t;
            }
        }

        public int childCount => _children.Count;
        /// <summary>
        /// An index out of range throws the list's ArgumentOutOfRangeException here, while Unity
        /// throws a UnityException saying the transform child is out of bounds.
        /// </summary>
        public Transform GetChild(int index) => _children[index];

        /// <summary>A direct child by name, or a path of names separated by '/'.</summary>
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c._go.name == part);
                if ((object)t == null) return null;
            }
            return t;
        }

        public void SetAsLastSibling()
        {
            if ((object)_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Add(this);
        }

        /// <summary>
        /// With worldPositionStays the world position, rotation and (as far as it can) scale are
        /// kept; otherwise the local values are. A change of active state calls OnEnable/OnDisable.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            // Only this two-argument form exists here, while Unity also has SetParent(p), which
            // keeps the world values.
            if ((object)p != null && p._destroyed) p = null;
            for (Transform a = p; (object)a != null; a = a._parent)
                if (ReferenceEquals(a, this)) return;
            bool wasActive = _go.activeInHierarchy;
            Vector3 wp = position, ws = lossyScale;
            Quaternion wr = rotation;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = wp;
                rotation = wr;
                if ((object)p == null) _localScale = ws;
                else
                {
                    Vector3 ps = p.lossyScale;
                    _localScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
                }
            }
            if (wasActive != _go.activeInHierarchy) _go.ActivationChanged(!wasActive);
        }
    }

    /// <summary>Holds the UI layout values; nothing is laid out or drawn.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
    }
}
