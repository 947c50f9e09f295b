// Stand-in for UnityEngine's Object: base of engine objects, instance ids, destroy and instantiate.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        private static int s_nextInstanceId;
        // Every live engine object, held weakly, for Resources.FindObjectsOfTypeAll.
        private static readonly List<WeakReference<Object>> s_all = new List<WeakReference<Object>>();

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;

        public Object()
        {
            RegisterNew();
        }

        private void RegisterNew()
        {
            m_InstanceID = ++s_nextInstanceId;
            m_Destroyed = false;
            lock (s_all)
            {
                if (s_all.Count > 4096 && (s_all.Count & 1023) == 0) s_all.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                s_all.Add(new WeakReference<Object>(this));
            }
        }

        public string name
        {
            get => GetNameInternal();
            set => SetNameInternal(value);
        }

        internal virtual string GetNameInternal() => m_Name;
        internal virtual void SetNameInternal(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other == null) return !IsAlive(this);
            Object o = other as Object;
            if (o == null && !(other is Object)) return false;
            return CompareBaseObjects(this, o);
        }

        public override string ToString() => IsAlive(this) ? $"{name} ({GetType().FullName})" : "null";

        internal static bool IsAlive(Object o) => !ReferenceEquals(o, null) && !o.m_Destroyed;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = ReferenceEquals(lhs, null);
            bool rhsNull = ReferenceEquals(rhs, null);
            if (lhsNull && rhsNull) return true;
            if (rhsNull) return !IsAlive(lhs);
            if (lhsNull) return !IsAlive(rhs);
            return ReferenceEquals(lhs, rhs);
        }

        public static implicit operator bool(Object exists) => IsAlive(exists);

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);

        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);

        // ---- Destroy -------------------------------------------------------------------------

        public static void Destroy(Object obj) => Destroy(obj, 0f);

        public static void Destroy(Object obj, float t)
        {
            if (!IsAlive(obj)) return;
            EngineLoop.QueueDestroy(obj, t);
        }

        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);

        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!IsAlive(obj)) return;
            obj.DestroyObjectNow();
        }

        /// <summary>Runs the object's own destruction (callbacks, detaching) and marks it destroyed.</summary>
        internal virtual void DestroyObjectNow()
        {
            m_Destroyed = true;
        }

        public static void DontDestroyOnLoad(Object target)
        {
            if (!IsAlive(target)) return;
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // ---- Instantiate ---------------------------------------------------------------------

        public static Object Instantiate(Object original)
        {
            CheckOriginal(original);
            return InstantiateCore(original, null, false, null, null);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
        {
            CheckOriginal(original);
            return InstantiateCore(original, null, true, position, rotation);
        }

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            CheckOriginal(original);
            return InstantiateCore(original, parent, true, position, rotation);
        }

        public static Object Instantiate(Object original, Transform parent) => Instantiate(original, parent, false);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            CheckOriginal(original);
            return InstantiateCore(original, parent, instantiateInWorldSpace, null, null);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Instantiate((Object)original, position, rotation, parent);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Instantiate((Object)original, parent, false);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Instantiate((Object)original, parent, worldPositionStays);

        private static void CheckOriginal(Object original)
        {
            if (ReferenceEquals(original, null)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (!IsAlive(original)) throw new ArgumentException("The object of type '" + original.GetType().Name + "' has been destroyed but you are still trying to access it.");
        }

        // keepWorld: with a parent, keep the original's world pose (or use position/rotation when given).
        private static Object InstantiateCore(Object original, Transform parent, bool keepWorld, Vector3? position, Quaternion? rotation)
        {
            GameObject go = original as GameObject;
            Component comp = original as Component;
            if (comp != null) go = comp.gameObject;
            if (go == null)
            {
                Object copy = original.CloneObject();
                copy.name = original.name + "(Clone)";
                return copy;
            }

            GameObject clone = ObjectCopier.CloneTree(go, parent, keepWorld, position, rotation, out Dictionary<Object, Object> map);
            if (comp != null) return map.TryGetValue(comp, out Object c) ? c : null;
            return clone;
        }

        /// <summary>
        /// The copy Instantiate makes of an object that is not a GameObject or Component: a memberwise
        /// copy with a new instance id whose arrays and lists are its own. Asset stand-ins may override.
        /// </summary>
        protected internal virtual Object CloneObject()
        {
            Object copy = (Object)MemberwiseClone();
            copy.RegisterNew();
            ObjectCopier.UnshareCollections(copy);
            if (copy is ScriptableObject so) so.AfterCreate();
            return copy;
        }

        // ---- Find ----------------------------------------------------------------------------

        public static T[] FindObjectsOfType<T>() where T : Object => FindLive<T>(false).ToArray();

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            List<T> found = FindLive<T>(false);
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            List<T> found = FindLive<T>(false);
            return found.Count > 0 ? found[0] : null;
        }

        // Scene objects of type T (components and GameObjects, active ones unless includeInactive).
        internal static List<T> FindLive<T>(bool includeInactive) where T : Object
        {
            var result = new List<T>();
            Type t = typeof(T);
            bool scene = typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject) || t == typeof(Object);
            if (scene)
            {
                foreach (GameObject go in GameObject.AllLive())
                {
                    if (!includeInactive && !go.activeInHierarchy) continue;
                    if (go is T g) result.Add(g);
                    foreach (Component c in go.m_Components.ToArray())
                        if (c is T tc && IsAlive(c)) result.Add(tc);
                }
                if (t != typeof(Object)) return result;
            }
            foreach (Object o in AllObjects())
                if (o is T to && !(o is GameObject) && !(o is Component)) result.Add(to);
            return result;
        }

        internal static List<Object> AllObjects()
        {
            var list = new List<Object>();
            lock (s_all)
            {
                s_all.RemoveAll(w => !w.TryGetTarget(out Object o) || o.m_Destroyed);
                foreach (WeakReference<Object> w in s_all)
                    if (w.TryGetTarget(out Object o)) list.Add(o);
            }
            return list;
        }
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1
    }
}
