// Stand-in for UnityEngine's JsonUtility: JSON of an object's serialized fields (engine objects as instance ids).
using System;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0, 0);
            return sb.ToString();
        }

        private static void NewLine(StringBuilder sb, bool pretty, int indent)
        {
            if (!pretty) return;
            sb.Append('\n').Append(' ', indent * 4);
        }

        private static void WriteObject(StringBuilder sb, object obj, bool pretty, int indent, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                object v = f.GetValue(obj);
                if (!Writable(f.FieldType)) continue;
                if (!first) sb.Append(',');
                first = false;
                NewLine(sb, pretty, indent + 1);
                sb.Append('"').Append(f.Name).Append("\":");
                if (pretty) sb.Append(' ');
                WriteValue(sb, v, f.FieldType, pretty, indent + 1, depth + 1);
            }
            if (!first) NewLine(sb, pretty, indent);
            sb.Append('}');
        }

        private static System.Collections.Generic.IEnumerable<FieldInfo> Fields(Type type)
        {
            var chain = new System.Collections.Generic.List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType) && t != typeof(Object)
                 && t != typeof(ScriptableObject) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                chain.Insert(0, t);
            foreach (Type t in chain)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly) continue;
                    bool serializeField = false;
                    foreach (object a in f.GetCustomAttributes(false))
                        if (a.GetType().Name == "SerializeField") serializeField = true;
                    if (f.IsPublic || serializeField) yield return f;
                }
        }

        private static bool Writable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t == typeof(object)) return false;
            if (t.IsArray) return t.GetArrayRank() == 1 && Writable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
                return Writable(t.GetGenericArguments()[0]);
            if (typeof(IEnumerable).IsAssignableFrom(t)) return false;
            return t.Assembly == typeof(Object).Assembly || t.IsSerializable;
        }

        private static void WriteValue(StringBuilder sb, object v, Type declared, bool pretty, int indent, int depth)
        {
            if (typeof(Object).IsAssignableFrom(declared))
            {
                Object o = v as Object;
                sb.Append("{\"instanceID\":").Append(pretty ? " " : "").Append(Object.IsAlive(o) ? o.GetInstanceID() : 0).Append('}');
                return;
            }
            if (declared == typeof(string)) { WriteString(sb, (string)v ?? ""); return; }
            if (declared == typeof(bool)) { sb.Append((bool)v ? "true" : "false"); return; }
            if (declared.IsEnum) { sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            if (declared == typeof(float) || declared == typeof(double))
            {
                string s = declared == typeof(float)
                    ? ((float)v).ToString("R", CultureInfo.InvariantCulture)
                    : ((double)v).ToString("R", CultureInfo.InvariantCulture);
                if (s.IndexOfAny(new[] { '.', 'E', 'N', 'I' }) < 0) s += ".0";
                sb.Append(s);
                return;
            }
            if (declared.IsPrimitive) { sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture)); return; }
            if (declared.IsArray || (declared.IsGenericType && declared.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>)))
            {
                Type et = declared.IsArray ? declared.GetElementType() : declared.GetGenericArguments()[0];
                sb.Append('[');
                bool first = true;
                if (v != null)
                    foreach (object e in (IEnumerable)v)
                    {
                        if (!first) sb.Append(',');
                        first = false;
                        NewLine(sb, pretty, indent + 1);
                        WriteValue(sb, e, et, pretty, indent + 1, depth + 1);
                    }
                if (!first) NewLine(sb, pretty, indent);
                sb.Append(']');
                return;
            }
            if (depth > 10) { sb.Append("{}"); return; }
            if (v == null)
            {
                try { v = Activator.CreateInstance(declared, true); } catch { sb.Append("{}"); return; }
            }
            WriteObject(sb, v, pretty, indent, depth);
        }

        private static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
        }
    }
}
