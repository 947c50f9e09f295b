// Stand-in for Unity's script messages: finds Awake/Start/Update... by name (any visibility) and calls them.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Messages
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_cache = new Dictionary<(Type, string), MethodInfo>();

        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>The most derived parameterless method of that name below the engine's own base classes.</summary>
        internal static MethodInfo Find(Type type, string name)
        {
            var key = (type, name);
            if (s_cache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(Flags))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition || m.GetParameters().Length != 0) continue;
                    found = m;
                    break;
                }
                if (found != null) break;
            }
            s_cache[key] = found;
            return found;
        }

        internal static bool Has(Object target, string name) => Find(target.GetType(), name) != null;

        /// <summary>Calls the message if the type has it; exceptions are logged, as Unity does.</summary>
        internal static object Call(Object target, string name)
        {
            MethodInfo m = Find(target.GetType(), name);
            if (m == null) return null;
            return Invoke(m, target, null);
        }

        /// <summary>Calls a method of the target with arguments; exceptions are logged.</summary>
        internal static object Invoke(MethodInfo m, object target, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                Debug.LogException(e.InnerException, target as Object);
            }
            catch (Exception e)
            {
                Debug.LogException(e, target as Object);
            }
            return null;
        }

        /// <summary>Runs an action, logging any exception instead of letting it end the frame.</summary>
        internal static void Safe(Action action, Object context = null)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e, context); }
        }
    }
}
