// Stand-in for UnityEngine's MonoBehaviour: script component with messages, coroutines and Invoke.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool m_Awoken;
        internal bool m_EnabledState;   // OnEnable sent and no OnDisable since
        internal bool m_Started;
        internal bool m_StartQueued;
        internal long m_EnableSequence;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        /// <summary>Awake on first activation, then OnEnable/OnDisable as enabled and activeInHierarchy change.</summary>
        internal override void ApplyState()
        {
            if (m_Destroyed || m_GameObject == null) return;
            bool active = m_GameObject.activeInHierarchy;
            if (active && !m_Awoken)
            {
                m_Awoken = true;
                Messages.Call(this, "Awake");
                if (m_Destroyed || m_GameObject.m_Destroyed) return;
                active = m_GameObject.activeInHierarchy;
            }
            bool want = active && m_Enabled;
            if (want && !m_EnabledState)
            {
                m_EnabledState = true;
                EngineLoop.Register(this);
                Messages.Call(this, "OnEnable");
            }
            else if (!want && m_EnabledState)
            {
                m_EnabledState = false;
                EngineLoop.Unregister(this);
                Messages.Call(this, "OnDisable");
            }
            if (!active && !m_Destroyed && m_GameObject != null && !m_GameObject.activeInHierarchy) StopAllCoroutines();
        }

        internal override void BeforeDestroy(bool disablePhase)
        {
            if (disablePhase)
            {
                if (!m_EnabledState) return;
                m_EnabledState = false;
                EngineLoop.Unregister(this);
                Messages.Call(this, "OnDisable");
                return;
            }
            StopAllCoroutines();
            EngineLoop.CancelInvokes(this, null);
            EngineLoop.Unregister(this);
            if (m_Awoken) Messages.Call(this, "OnDestroy");
        }

        public override bool isActiveAndEnabled => m_EnabledState && !m_Destroyed;

        // ---- Coroutines ------------------------------------------------------------------------

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new System.NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            if (routine.m_Owner == this) routine.Stop();
        }

        public void StopCoroutine(IEnumerator routine)
        {
            foreach (Coroutine c in m_Coroutines.ToArray())
                if (c.m_Routine == routine) c.Stop();
        }

        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
            m_Coroutines.Clear();
        }

        // ---- Invoke ------------------------------------------------------------------------------

        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate)
        {
            if (repeatRate <= 1e-5f && repeatRate != 0f) throw new UnityException("Invoke repeat rate has to be larger than 0.00001F");
            EngineLoop.AddInvoke(this, methodName, time, repeatRate);
        }

        public void CancelInvoke() => EngineLoop.CancelInvokes(this, null);

        public void CancelInvoke(string methodName) => EngineLoop.CancelInvokes(this, methodName);

        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);

        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }
}
