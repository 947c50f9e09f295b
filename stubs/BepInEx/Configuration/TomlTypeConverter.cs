// Stand-in for BepInEx's TomlTypeConverter: setting values to and from their .cfg text.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (value == null) return "";
            if (valueType == typeof(string)) return Escape((string)value);
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType.IsEnum) return value.ToString();
            if (valueType == typeof(Vector3))
            {
                var v = (Vector3)value;
                return "{\"x\":" + F(v.x) + ",\"y\":" + F(v.y) + ",\"z\":" + F(v.z) + "}";
            }
            if (value is IConvertible c && IsNumber(valueType)) return c.ToString(CultureInfo.InvariantCulture);
            // Any other type throws here, including Vector2, Vector4, Quaternion and Color;
            // BepInEx's own converter also handles those.
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            if (valueType == null) throw new ArgumentNullException(nameof(valueType));
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (valueType == typeof(Vector3)) return ParseVector3(value);
            if (IsNumber(valueType)) return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static bool IsNumber(Type t) =>
            t == typeof(int) || t == typeof(float) || t == typeof(double) || t == typeof(long) || t == typeof(short)
            || t == typeof(byte) || t == typeof(sbyte) || t == typeof(uint) || t == typeof(ulong) || t == typeof(ushort)
            || t == typeof(decimal);

        private static string F(float f) => f.ToString("R", CultureInfo.InvariantCulture);

        // Reads {"x":1,"y":2,"z":3} (any order, spaces allowed); a missing part stays 0.
        private static Vector3 ParseVector3(string text)
        {
            // BepInEx reads this text with Unity's JsonUtility, while this stub splits it by hand:
            // a part with no colon is skipped, and a bad number throws from float.Parse.
            string body = text.Trim().Trim('{', '}');
            var v = new Vector3();
            foreach (string part in body.Split(','))
            {
                int colon = part.IndexOf(':');
                if (colon < 0) continue;
                string name = part.Substring(0, colon).Trim().Trim('"').ToLowerInvariant();
                float f = float.Parse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
                if (name == "x") v.x = f;
                else if (name == "y") v.y = f;
                else if (name == "z") v.z = f;
            }
            return v;
        }

        // Strings are kept on one line: backslash, new lines, tabs and quotes are escaped.
        private static string Escape(string s)
        {
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                switch (ch)
                {
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(ch); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char ch = s[i];
                if (ch != '\\' || i + 1 >= s.Length) { sb.Append(ch); continue; }
                char next = s[++i];
                switch (next)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '\\': sb.Append('\\'); break;
                    case '"': sb.Append('"'); break;
                    default: sb.Append('\\').Append(next); break;
                }
            }
            return sb.ToString();
        }
    }
}
