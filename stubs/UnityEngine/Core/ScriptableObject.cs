// Stand-in for UnityEngine's ScriptableObject: data objects made by CreateInstance (Awake and OnEnable run).
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.AfterCreate();
            return so;
        }

        // Unity sends Awake then OnEnable to a new (or copied) ScriptableObject.
        internal void AfterCreate()
        {
            Messages.Call(this, "Awake");
            if (!m_Destroyed) Messages.Call(this, "OnEnable");
        }

        internal override void DestroyObjectNow()
        {
            if (m_Destroyed) return;
            Messages.Call(this, "OnDisable");
            Messages.Call(this, "OnDestroy");
            base.DestroyObjectNow();
        }
    }
}
