// Stand-in for UnityEngine.Events' UnityEvent: a list of runtime listeners called in order.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    [Serializable]
    public abstract class UnityEventBase
    {
        // Runtime listeners are not copied by Instantiate, as in Unity.
        [NonSerialized] internal List<Delegate> m_calls = new List<Delegate>();

        internal List<Delegate> Calls => m_calls ??= new List<Delegate>();

        public void RemoveAllListeners() => Calls.Clear();

        internal Delegate[] Snapshot() => Calls.ToArray();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Calls.Add(call);
        public void RemoveListener(UnityAction call) => Calls.Remove(call);

        /// <summary>
        /// Only runtime listeners exist here; Unity's Invoke also calls persistent listeners set in
        /// the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (Delegate d in Snapshot()) ((UnityAction)d)();
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => Calls.Remove(call);

        public void Invoke(T0 arg0)
        {
            foreach (Delegate d in Snapshot()) ((UnityAction<T0>)d)(arg0);
        }
    }
}
