// Stand-in for the engine's Object, GameObject, Component, Transform and behaviour classes.
// Objects live in memory; destroys take effect at the end of the frame, as in the engine.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum PrimitiveType
    {
        Sphere = 0
    }

    /// <summary>
    /// Base of every engine object. A destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        private static int _nextId = 1;
        internal static readonly List<Object> Live = new List<Object>();
        internal static readonly List<Object> PendingDestroy = new List<Object>();

        private readonly int _instanceId;
        private string _name = "";
        internal bool IsDestroyed;

        public Object()
        {
            _instanceId = _nextId++;
            Live.Add(this);
        }

        public virtual string name { get { return _name; } set { _name = value ?? ""; } }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID()
        {
            return _instanceId;
        }

        public static void Destroy(Object obj)
        {
            if (obj != null && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            return Live.OfType<T>().Where(o => !o.IsDestroyed && (!(o is Component) || ((Component)(object)o).gameObject.activeInHierarchy)).ToArray();
        }

        /// <summary>
        /// Carries out the destroys asked for so far.
        /// </summary>
        internal static void FlushDestroys()
        {
            while (PendingDestroy.Count > 0)
            {
                Object obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (!obj.IsDestroyed) obj.DestroyNow();
            }
        }

        internal virtual void DestroyNow()
        {
            IsDestroyed = true;
            Live.Remove(this);
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.IsDestroyed;
            bool bNull = ReferenceEquals(b, null) || b.IsDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.IsDestroyed;
        }

        public override bool Equals(object other)
        {
            return ReferenceEquals(this, other) || (other == null && IsDestroyed);
        }

        public override int GetHashCode()
        {
            return _instanceId;
        }

        public override string ToString()
        {
            return name;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            return Object.Live.OfType<T>().Where(o => !o.IsDestroyed).ToArray();
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; private set; }

        public int layer { get; set; }

        public bool activeSelf { get { return _activeSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                if (IsDestroyed || !_activeSelf) return false;
                Transform p = transform.parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // Only sets the flag: no OnEnable or OnDisable reaches the behaviours of this object
            // or its children, unlike Unity, where activating or deactivating a GameObject sends
            // them.
            _activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>
        /// Awake and OnEnable run at once, as they do in the engine for an active object.
        /// </summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            // Awake is sent even when the GameObject is inactive, and OnEnable checks enabled but
            // not activeInHierarchy, unlike Unity, which holds both back until the object is
            // active in the hierarchy.
            if (c is Behaviour)
            {
                Messages.Send(c, "Awake");
                if (((Behaviour)c).enabled && !c.IsDestroyed) Messages.Send(c, "OnEnable");
            }
            return c;
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        internal void Detach(Component c)
        {
            _components.Remove(c);
        }

        internal IEnumerable<Component> Components
        {
            get { return _components.Where(c => !c.IsDestroyed).ToList(); }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in Components)
            {
                if (c is T) return (T)(object)c;
            }
            return default(T);
        }

        /// <summary>
        /// Matches the name of the component's type or of one of its base types.
        /// </summary>
        public Component GetComponent(string type)
        {
            foreach (Component c in Components)
            {
                for (Type t = c.GetType(); t != null; t = t.BaseType)
                {
                    if (t.Name == type) return c;
                }
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            return Components.OfType<T>().ToArray();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }

        /// <summary>
        /// Only the sphere is offered: a MeshFilter with a unit sphere mesh, a MeshRenderer and a
        /// Collider.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            Mesh mesh = new Mesh { name = type.ToString() };
            // The mesh is an octahedron of six vertices at radius 0.5 with eight triangles, and
            // the collider is a plain Collider, unlike Unity's sphere primitive, which has a full
            // sphere mesh and a SphereCollider.
            mesh.vertices = new[]
            {
                new Vector3(0.5f, 0, 0), new Vector3(-0.5f, 0, 0), new Vector3(0, 0.5f, 0),
                new Vector3(0, -0.5f, 0), new Vector3(0, 0, 0.5f), new Vector3(0, 0, -0.5f)
            };
            mesh.triangles = new[] { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        internal override void DestroyNow()
        {
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (Component c in Components) c.DestroyNow();
            if (transform.parent != null) transform.parent.Children.Remove(transform);
            base.DestroyNow();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            return gameObject.GetComponentsInChildren<T>(includeInactive);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        internal override void DestroyNow()
        {
            if (this is Behaviour)
            {
                if (((Behaviour)this).isActiveAndEnabled) Messages.Send(this, "OnDisable");
                Messages.Send(this, "OnDestroy");
            }
            base.DestroyNow();
            gameObject.Detach(this);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Keeps the local position: every caller passes worldPositionStays false.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            if (_parent != null) _parent.Children.Remove(this);
            _parent = newParent;
            if (_parent != null) _parent.Children.Add(this);
        }

        public Vector3 lossyScale
        {
            get
            {
                Vector3 p = _parent != null ? _parent.lossyScale : Vector3.one;
                return new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z);
            }
        }

        public Vector3 position
        {
            get
            {
                // Rotation plays no part here or in lossyScale: the result is the parent's
                // position plus the local position scaled by the parent's lossyScale, unlike
                // Unity, which also applies the parents' rotations; there is no setter either.
                if (_parent == null) return localPosition;
                Vector3 s = _parent.lossyScale;
                return _parent.position + new Vector3(s.x * localPosition.x, s.y * localPosition.y, s.z * localPosition.z);
            }
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                bool wasActive = isActiveAndEnabled;
                _enabled = value;
                if (wasActive && !value) Messages.Send(this, "OnDisable");
                else if (!wasActive && isActiveAndEnabled) Messages.Send(this, "OnEnable");
            }
        }

        public bool isActiveAndEnabled
        {
            get { return _enabled && !IsDestroyed && gameObject != null && gameObject.activeInHierarchy; }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
    }

    public class Collider : Component
    {
    }
}
