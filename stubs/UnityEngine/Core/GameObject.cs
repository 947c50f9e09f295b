// Stand-in for UnityEngine's GameObject: a named node with a Transform and components, active or not.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        // Every GameObject not yet destroyed, in creation order (a scene holds its objects until destroyed).
        private static readonly Dictionary<int, GameObject> s_live = new Dictionary<int, GameObject>();
        // The GameObject a component being constructed belongs to (read by Component's constructor).
        internal static GameObject s_attaching;

        internal readonly List<Component> m_Components = new List<Component>();
        private bool m_ActiveSelf = true;
        // activeInHierarchy as last applied to the components (OnEnable/OnDisable sent).
        internal bool m_AppliedActive = true;
        internal bool m_DontDestroyOnLoad;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            Attach(typeof(Transform));
            s_live[GetInstanceID()] = this;
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            if (components == null) return;
            foreach (Type t in components) AddComponent(t);
        }

        // A GameObject for Instantiate's copy: the given transform type, registered, nothing sent.
        internal static GameObject CreateForClone(string name, Type transformType)
        {
            var go = new GameObject(name);
            if (transformType != typeof(Transform)) go.ReplaceTransform(transformType, false);
            return go;
        }

        internal void SetActiveNoNotify(bool value) => m_ActiveSelf = value;

        internal Component AttachForClone(Type componentType) => Attach(componentType);

        internal static List<GameObject> AllLive() => new List<GameObject>(s_live.Values);

        public Transform transform => m_Components.Count > 0 ? m_Components[0] as Transform : null;

        public GameObject gameObject => this;

        public int layer
        {
            get => m_Layer;
            // Any integer is stored here; Unity rejects a layer outside 0 to 31 with an error and
            // keeps the old one.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any tag is accepted here, and null or empty becomes Untagged; Unity throws for a tag
            // that is not defined in its tag list.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (!m_ActiveSelf || m_Destroyed) return false;
                Transform p = transform?.m_Parent;
                return p == null || p.gameObject.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this quietly stores the flag and sends nothing; Unity throws
            // MissingReferenceException.
            if (m_Destroyed || m_ActiveSelf == value) { m_ActiveSelf = value; return; }
            m_ActiveSelf = value;
            ApplyActiveState();
        }

        /// <summary>
        /// Brings the components of this object and its children in line with activeInHierarchy:
        /// Awake on first activation, OnEnable/OnDisable as states change. Safe to repeat.
        /// </summary>
        internal void ApplyActiveState()
        {
            if (m_Destroyed) return;
            bool now = activeInHierarchy;
            m_AppliedActive = now;
            foreach (Component c in m_Components.ToArray())
            {
                if (!IsAlive(c)) continue;
                c.ApplyState();
                if (m_Destroyed) return;
            }
            Transform t = transform;
            if (t == null) return;
            foreach (Transform child in t.m_Children.ToArray())
                if (IsAlive(child) && child.m_Parent == t) child.gameObject.ApplyActiveState();
        }

        // ---- Components ------------------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == null) throw new ArgumentNullException(nameof(componentType));
            // Unity throws MissingReferenceException here rather than InvalidOperationException.
            if (m_Destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject");
            if (!typeof(Component).IsAssignableFrom(componentType) || componentType.IsAbstract)
            {
                Debug.LogError($"AddComponent asking for invalid type '{componentType.Name}'");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                Transform current = transform;
                if (current != null && componentType.IsInstanceOfType(current)) return current;
                return ReplaceTransform(componentType, true);
            }
            // RequireComponent and DisallowMultipleComponent are not honored here; Unity adds the
            // required components and refuses a second component of a disallowed type.
            Component c = Attach(componentType);
            c.ApplyState();
            return c;
        }

        private Component Attach(Type componentType)
        {
            GameObject prev = s_attaching;
            s_attaching = this;
            Component c;
            try
            {
                c = (Component)Activator.CreateInstance(componentType, true);
            }
            catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
            {
                throw e.InnerException;
            }
            finally
            {
                s_attaching = prev;
            }
            c.m_GameObject = this;
            m_Components.Add(c);
            return c;
        }

        // A Transform subtype (RectTransform) takes the place of the plain Transform, keeping the pose
        // and the place in the hierarchy.
        private Transform ReplaceTransform(Type transformType, bool notify)
        {
            Transform old = transform;
            GameObject prev = s_attaching;
            s_attaching = this;
            Transform t;
            try { t = (Transform)Activator.CreateInstance(transformType, true); }
            finally { s_attaching = prev; }
            t.m_GameObject = this;
            if (old != null)
            {
                t.TakeOver(old);
                m_Components[0] = t;
                old.m_Destroyed = true;
            }
            else m_Components.Insert(0, t);
            if (notify) t.ApplyState();
            return t;
        }

        internal void RemoveComponent(Component c) => m_Components.Remove(c);

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) return t;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }

        public Component GetComponent(string type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && TypeNamed(c.GetType(), type)) return c;
            return null;
        }

        private static bool TypeNamed(Type t, string name)
        {
            for (; t != null && t != typeof(Component); t = t.BaseType)
                if (t.Name == name || t.FullName == name) return true;
            return false;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public bool TryGetComponent(Type type, out Component component)
        {
            component = GetComponent(type);
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed) results.Add(t);
        }

        public Component[] GetComponents(Type type)
        {
            var list = new List<Component>();
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) list.Add(c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            Component c = FindInChildren(this, typeof(T), includeInactive);
            return c is T t ? t : default;
        }

        public Component GetComponentInChildren(Type type) => FindInChildren(this, type, false);

        public Component GetComponentInChildren(Type type, bool includeInactive) => FindInChildren(this, type, includeInactive);

        private static Component FindInChildren(GameObject go, Type type, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return null;
            foreach (Component c in go.m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            foreach (Transform child in go.transform.m_Children)
            {
                Component found = FindInChildren(child.gameObject, type, includeInactive);
                if (found != null) return found;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result)
        {
            result.Clear();
            CollectInChildren(this, includeInactive, result);
        }

        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            CollectInChildren(this, includeInactive, list);
            list.RemoveAll(c => !type.IsInstanceOfType(c));
            return list.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> into)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components)
                if (c is T t && !c.m_Destroyed) into.Add(t);
            foreach (Transform child in go.transform.m_Children)
                CollectInChildren(child.gameObject, includeInactive, into);
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            Component c = GetComponentInParent(typeof(T), includeInactive);
            return c is T t ? t : default;
        }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);

        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                    if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = transform; t != null; t = t.m_Parent)
            {
                GameObject go = t.gameObject;
                if (!includeInactive && !go.activeInHierarchy) continue;
                foreach (Component c in go.m_Components)
                    if (c is T tc && !c.m_Destroyed) list.Add(tc);
            }
            return list.ToArray();
        }

        // ---- Finding -------------------------------------------------------------------------

        /// <summary>An active GameObject by name, or by path ("a/b/c") from a root.</summary>
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            string path = rooted ? name.Substring(1) : name;
            int slash = path.IndexOf('/');
            foreach (GameObject go in s_live.Values)
            {
                if (!go.activeInHierarchy) continue;
                if (slash < 0)
                {
                    if (go.name == path && (!rooted || go.transform.m_Parent == null)) return go;
                    continue;
                }
                if (rooted && go.transform.m_Parent != null) continue;
                if (go.name != path.Substring(0, slash)) continue;
                Transform t = go.transform.Find(path.Substring(slash + 1));
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            return null;
        }

        /// <summary>A GameObject with a mesh filter, renderer and collider of the shape (the sphere's mesh is built; others are empty).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var filter = go.AddComponent<MeshFilter>();
            if (type == PrimitiveType.Sphere) filter.sharedMesh = PrimitiveMeshes.Sphere;
            else filter.sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            // Unity builds a real mesh for every shape and gives the sphere a SphereCollider; here
            // only the sphere has a built mesh, and it gets no collider.
            switch (type)
            {
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                case PrimitiveType.Sphere: break;
                default: go.AddComponent<MeshCollider>().sharedMesh = filter.sharedMesh; break;
            }
            return go;
        }

        // ---- Destroy -------------------------------------------------------------------------

        internal override void DestroyObjectNow()
        {
            if (m_Destroyed) return;
            Transform t = transform;
            // Callbacks first (OnDisable, then OnDestroy), over the whole tree, while it is intact.
            var tree = new List<GameObject>();
            CollectTree(this, tree);
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (IsAlive(c)) c.BeforeDestroy(true);
            foreach (GameObject go in tree)
                foreach (Component c in go.m_Components.ToArray())
                    if (IsAlive(c)) c.BeforeDestroy(false);
            if (t != null && t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
            foreach (GameObject go in tree)
            {
                foreach (Component c in go.m_Components) c.m_Destroyed = true;
                go.m_Destroyed = true;
                go.m_AppliedActive = false;
                s_live.Remove(go.GetInstanceID());
            }
        }

        private static void CollectTree(GameObject go, List<GameObject> into)
        {
            if (go.m_Destroyed) return;
            into.Add(go);
            foreach (Transform child in go.transform.m_Children.ToArray())
                CollectTree(child.gameObject, into);
        }

        internal static void DestroyAll()
        {
            foreach (GameObject go in AllLive())
                if (IsAlive(go) && go.transform.m_Parent == null) go.DestroyObjectNow();
            foreach (GameObject go in AllLive())
                if (IsAlive(go)) go.DestroyObjectNow();
            s_live.Clear();
        }
    }
}
