// Stand-in for Unity's Instantiate copying: clones a GameObject tree and its components' serialized fields.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Copies as Unity's serializer does: for scripts (types outside this assembly) the public and
    /// [SerializeField] fields that are not readonly or [NonSerialized]; for the engine's own
    /// components every instance field but [NonSerialized] ones. References to objects inside the
    /// copied tree point to the copies; other engine objects are shared; arrays, lists and
    /// [Serializable] classes are copied by value (ten levels deep at most); delegates, dictionaries
    /// and other non-serializable values keep the copy's own initial value.
    /// </summary>
    internal static class ObjectCopier
    {
        private const int MaxDepth = 10;
        private static readonly object Skip = new object();
        private static readonly Assembly Engine = typeof(Object).Assembly;
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static GameObject CloneTree(GameObject original, Transform parent, bool keepWorld,
            Vector3? position, Quaternion? rotation, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(GameObject src, GameObject dst)>();
            GameObject root = Build(original, null, map, pairs);
            root.name = original.name + "(Clone)";

            // Fields, once every copy exists so references inside the tree can be remapped.
            foreach ((GameObject src, GameObject dst) in pairs)
                for (int i = 0; i < src.m_Components.Count; i++)
                {
                    Component sc = src.m_Components[i];
                    if (sc.m_Destroyed || !map.TryGetValue(sc, out Object dc)) continue;
                    CopyFields(sc, dc, sc.GetType(), map, 0);
                    if (sc is Behaviour sb) ((Behaviour)dc).m_Enabled = sb.m_Enabled;
                }

            // Place the root.
            Transform ot = original.transform, rt = root.transform;
            if (parent != null && !Object.IsAlive(parent)) parent = null;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
            }
            if (position.HasValue)
            {
                rt.m_LocalPosition = parent != null ? parent.InverseTransformPoint(position.Value) : position.Value;
                rt.m_LocalRotation = parent != null ? Quaternion.Inverse(parent.rotation) * rotation.Value : rotation.Value;
                rt.m_LocalScale = ot.m_LocalScale;
            }
            else if (parent == null || keepWorld)
            {
                Vector3 wp = ot.position;
                Quaternion wr = ot.rotation;
                Vector3 ws = ot.lossyScale;
                rt.m_LocalPosition = parent != null ? parent.InverseTransformPoint(wp) : wp;
                rt.m_LocalRotation = parent != null ? Quaternion.Inverse(parent.rotation) * wr : wr;
                Vector3 ps = parent != null ? parent.lossyScale : Vector3.one;
                rt.m_LocalScale = new Vector3(ps.x != 0f ? ws.x / ps.x : 0f, ps.y != 0f ? ws.y / ps.y : 0f, ps.z != 0f ? ws.z / ps.z : 0f);
            }
            if (parent != null) rt.ParentChanged();
            rt.LocalPoseChanged();

            // Awake and OnEnable on the copies, now that the tree is whole.
            root.SetActiveNoNotify(original.activeSelf);
            root.ApplyActiveState();
            return root;
        }

        private static GameObject Build(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(GameObject, GameObject)> pairs)
        {
            GameObject dst = GameObject.CreateForClone(src.name, src.m_Components[0].GetType());
            // The copy stays inactive (so no Awake runs) until the tree is complete.
            dst.SetActiveNoNotify(parent == null ? false : src.activeSelf);
            dst.m_AppliedActive = false;
            dst.layer = src.layer;
            dst.tag = src.tag;
            dst.hideFlags = src.hideFlags;
            map[src] = dst;
            pairs.Add((src, dst));

            Transform st = src.transform, dt = dst.transform;
            map[st] = dt;
            dt.m_LocalPosition = st.m_LocalPosition;
            dt.m_LocalRotation = st.m_LocalRotation;
            dt.m_LocalScale = st.m_LocalScale;
            if (parent != null)
            {
                dt.m_Parent = parent;
                parent.m_Children.Add(dt);
            }
            for (int i = 1; i < src.m_Components.Count; i++)
            {
                Component sc = src.m_Components[i];
                if (sc.m_Destroyed) continue;
                map[sc] = dst.AttachForClone(sc.GetType());
            }
            foreach (Transform child in st.m_Children)
                if (!child.m_Destroyed) Build(child.gameObject, dt, map, pairs);
            return dst;
        }

        // ---- Fields ----------------------------------------------------------------------------

        private static bool StopType(Type t) =>
            t == null || t == typeof(object) || t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(Transform) || t == typeof(ScriptableObject);

        private static FieldInfo[] FieldsOf(Type type)
        {
            if (s_Fields.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; !StopType(t); t = t.BaseType)
            {
                bool engine = t.Assembly == Engine;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!engine)
                    {
                        if (f.IsInitOnly) continue;
                        // A private field is copied here only when it has SerializeField. Unity's
                        // serializer also writes a private field marked [SerializeReference], but
                        // this code leaves that field at the copy's own initial value.
                        if (!f.IsPublic && !HasAttribute(f, "SerializeField")) continue;
                    }
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_Fields[type] = fields;
            return fields;
        }

        private static bool HasAttribute(FieldInfo f, string name)
        {
            foreach (object a in f.GetCustomAttributes(false))
                if (a.GetType().Name == name || a.GetType().Name == name + "Attribute") return true;
            return false;
        }

        private static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            foreach (FieldInfo f in FieldsOf(type))
            {
                bool engine = f.DeclaringType.Assembly == Engine;
                object v = CopyValue(f.GetValue(src), f.FieldType, map, depth, engine);
                if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
            }
        }

        private static bool Serializable(Type t, bool engine)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.Assembly == Engine || engine) return true;
            return t.IsSerializable;
        }

        private static object CopyValue(object v, Type declared, Dictionary<Object, Object> map, int depth, bool engine)
        {
            // A null reference stays null in every case. For a script's field of a [Serializable]
            // class type, Unity's serializer does otherwise: it puts a new default instance in the
            // copy.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate) return Skip;
            if (depth >= MaxDepth) return engine ? v : Skip;

            if (v is Array arr)
            {
                Type et = t.GetElementType();
                if (arr.Rank != 1) return engine ? arr.Clone() : Skip;
                if (!Serializable(et, engine)) return engine ? arr.Clone() : Skip;
                if (et.IsPrimitive || et.IsEnum || et == typeof(string)) return arr.Clone();
                Array copy = Array.CreateInstance(et, arr.Length);
                for (int i = 0; i < arr.Length; i++)
                {
                    object e = CopyValue(arr.GetValue(i), et, map, depth + 1, engine);
                    copy.SetValue(ReferenceEquals(e, Skip) ? null : e, i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type et = t.GetGenericArguments()[0];
                if (!Serializable(et, engine)) return engine ? Activator.CreateInstance(t, v) : Skip;
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v)
                {
                    object c = CopyValue(e, et, map, depth + 1, engine);
                    copy.Add(ReferenceEquals(c, Skip) ? null : c);
                }
                return copy;
            }
            if (t.IsValueType)
            {
                // A struct with no reference fields is copied whole before the [Serializable]
                // check. So a script's plain struct without [Serializable] is copied here, while
                // Unity leaves such a field at the copy's own initial value.
                if (PlainStruct(t)) return v;
                if (!Serializable(t, engine)) return engine ? v : Skip;
                object copy = System.Runtime.CompilerServices.RuntimeHelpers.GetObjectValue(v);   // a new boxed copy
                CopyAllFields(v, copy, t, map, depth + 1, engine);
                return copy;
            }
            if (v is IEnumerable && !(t.Assembly == Engine))
            {
                // Dictionaries, sets and other collections are not serialized.
                if (!engine) return Skip;
                try { return Activator.CreateInstance(t, v); } catch { return v; }
            }
            if (!Serializable(t, engine) || t.IsAbstract) return engine ? v : Skip;
            // The copy is built as the value's runtime type. Unity's serializer, for a field
            // without [SerializeReference], writes the value as the field's declared type, so a
            // derived instance comes back as the declared type.
            object obj = NewInstance(t);
            CopyAllFields(v, obj, t, map, depth + 1, engine || t.Assembly == Engine);
            return obj;
        }

        private static readonly Dictionary<Type, bool> s_Plain = new Dictionary<Type, bool>();

        // A struct with no reference-type fields at any depth is copied as is.
        private static bool PlainStruct(Type t)
        {
            if (s_Plain.TryGetValue(t, out bool plain)) return plain;
            s_Plain[t] = true;
            plain = true;
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = f.FieldType;
                if (ft.IsPrimitive || ft.IsEnum || ft.IsPointer) continue;
                if (ft.IsValueType && PlainStruct(ft)) continue;
                plain = false;
                break;
            }
            s_Plain[t] = plain;
            return plain;
        }

        // Fields of a nested serializable value (class or struct): the serializer's rules by type.
        private static void CopyAllFields(object src, object dst, Type t, Dictionary<Object, Object> map, int depth, bool engine)
        {
            for (Type bt = t; bt != null && bt != typeof(object) && bt != typeof(ValueType); bt = bt.BaseType)
            {
                bool eng = engine || bt.Assembly == Engine;
                foreach (FieldInfo f in bt.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized) continue;
                    if (!eng && (f.IsInitOnly || (!f.IsPublic && !HasAttribute(f, "SerializeField")))) continue;
                    object v = CopyValue(f.GetValue(src), f.FieldType, map, depth, eng);
                    if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
                }
            }
        }

        private static object NewInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return FormatterServices.GetUninitializedObject(t); }
        }

        /// <summary>After a memberwise copy of an asset: its arrays and lists become its own.</summary>
        internal static void UnshareCollections(Object copy)
        {
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(copy);
                    if (v is Array a) f.SetValue(copy, a.Clone());
                    else if (v != null && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
                        f.SetValue(copy, Activator.CreateInstance(v.GetType(), v));
                }
        }
    }
}
