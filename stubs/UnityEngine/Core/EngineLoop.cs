// Stand-in only (no Unity counterpart): the frame loop the host advances in place of the engine's player loop.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        // Enabled MonoBehaviours (OnEnable sent), ordered for Update by execution order then enable order.
        private static readonly HashSet<MonoBehaviour> s_Live = new HashSet<MonoBehaviour>();
        private static MonoBehaviour[] s_Ordered = new MonoBehaviour[0];
        private static bool s_OrderDirty;
        private static long s_Sequence;
        private static readonly List<MonoBehaviour> s_StartQueue = new List<MonoBehaviour>();
        private static readonly Dictionary<Type, int> s_ExecutionOrder = new Dictionary<Type, int>();

        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();

        private sealed class PendingInvoke
        {
            public MonoBehaviour Target;
            public string Method;
            public float Due;
            public float Repeat;
        }

        private static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();

        private static readonly List<Object> s_DestroyQueue = new List<Object>();
        private static readonly List<(Object obj, float due)> s_TimedDestroys = new List<(Object, float)>();

        /// <summary>Stand-in hook for the physics part: runs once per frame right after FixedUpdate, with the step.</summary>
        internal static event Action<float> AfterFixedUpdate;

        // ---- Host API ----------------------------------------------------------------------------

        /// <summary>
        /// Runs one frame: Start for new scripts, FixedUpdate (once, with fixedDeltaTime = the frame's
        /// scaled delta), physics, Update, Invoke timers, coroutines, LateUpdate, the Destroy calls so far,
        /// Application.onBeforeRender, end-of-frame coroutines, then the Destroy calls made since.
        /// </summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.BeginFrame(deltaTime);
            Input.BeginFrame();

            RunStarts();
            if (Time.deltaTime > 0f)
            {
                // Exactly one fixed step runs per frame here, using the frame's own delta, and
                // none when that delta is zero; Unity runs zero or more steps per frame on its own
                // fixed timestep.
                Time.fixedDeltaTime = Time.deltaTime;
                Time.s_InFixedStep = true;
                try
                {
                    SendToAll("FixedUpdate");
                    Action<float> physics = AfterFixedUpdate;
                    if (physics != null) Messages.Safe(() => physics(Time.fixedDeltaTime));
                    StepCoroutines(Coroutine.Wait.FixedUpdate);
                }
                finally { Time.s_InFixedStep = false; }
            }

            RunStarts();
            SendToAll("Update");
            RunInvokes();
            StepCoroutines(Coroutine.Wait.NextFrame);

            RunStarts();
            SendToAll("LateUpdate");
            ProcessDestroys();   // delayed destroys are done before rendering

            Application.InvokeOnBeforeRender();
            StepCoroutines(Coroutine.Wait.EndOfFrame);

            ProcessDestroys();
        }

        /// <summary>Runs n frames of dt seconds each.</summary>
        public static void Frames(int n, float dt = 1f / 60f)
        {
            for (int i = 0; i < n; i++) Frame(dt);
        }

        /// <summary>Destroys every GameObject at once, stops coroutines and timers, and resets Time and Input.</summary>
        public static void Reset()
        {
            s_DestroyQueue.Clear();
            s_TimedDestroys.Clear();
            GameObject.DestroyAll();
            foreach (Coroutine c in s_Coroutines.ToArray()) c.Stop();
            s_Coroutines.Clear();
            s_Invokes.Clear();
            s_Live.Clear();
            s_Ordered = new MonoBehaviour[0];
            s_StartQueue.Clear();
            s_DestroyQueue.Clear();
            s_TimedDestroys.Clear();
            Time.Reset();
            Input.Reset();
            // Unity seeds Random differently at each start; here it is reset to the fixed seed 0,
            // so runs after Reset repeat the same random sequence.
            Random.InitState(0);
        }

        // ---- Scripts -----------------------------------------------------------------------------

        internal static void Register(MonoBehaviour mb)
        {
            mb.m_EnableSequence = ++s_Sequence;
            if (s_Live.Add(mb)) s_OrderDirty = true;
            if (!mb.m_Started && !mb.m_StartQueued)
            {
                mb.m_StartQueued = true;
                s_StartQueue.Add(mb);
            }
        }

        internal static void Unregister(MonoBehaviour mb)
        {
            if (s_Live.Remove(mb)) s_OrderDirty = true;
        }

        private static int ExecutionOrder(Type t)
        {
            if (s_ExecutionOrder.TryGetValue(t, out int order)) return order;
            var attr = t.GetCustomAttribute<DefaultExecutionOrder>(true);
            order = attr != null ? attr.order : 0;
            s_ExecutionOrder[t] = order;
            return order;
        }

        private static MonoBehaviour[] Ordered()
        {
            if (s_OrderDirty)
            {
                var list = new List<MonoBehaviour>(s_Live);
                list.Sort((a, b) =>
                {
                    int c = ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType()));
                    // Scripts with equal execution order run in the order they were last enabled
                    // here; Unity leaves the order of such scripts undefined.
                    return c != 0 ? c : a.m_EnableSequence.CompareTo(b.m_EnableSequence);
                });
                s_Ordered = list.ToArray();
                s_OrderDirty = false;
            }
            return s_Ordered;
        }

        private static void RunStarts()
        {
            while (s_StartQueue.Count > 0)
            {
                MonoBehaviour[] batch = s_StartQueue.ToArray();
                s_StartQueue.Clear();
                Array.Sort(batch, (a, b) => ExecutionOrder(a.GetType()).CompareTo(ExecutionOrder(b.GetType())));
                foreach (MonoBehaviour mb in batch)
                {
                    mb.m_StartQueued = false;
                    if (!Object.IsAlive(mb) || mb.m_Started || !mb.m_EnabledState) continue;
                    mb.m_Started = true;
                    object r = Messages.Call(mb, "Start");
                    if (r is System.Collections.IEnumerator routine && Object.IsAlive(mb) && mb.gameObject.activeInHierarchy)
                        mb.StartCoroutine(routine);
                }
            }
        }

        private static void SendToAll(string message)
        {
            foreach (MonoBehaviour mb in Ordered())
            {
                if (!mb.m_EnabledState || !mb.m_Started || mb.m_Destroyed) continue;
                MethodInfo m = Messages.Find(mb.GetType(), message);
                if (m != null) Messages.Invoke(m, mb, null);
            }
        }

        // ---- Coroutines --------------------------------------------------------------------------

        private static void StepCoroutines(Coroutine.Wait phase)
        {
            foreach (Coroutine c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (c.OwnerGone) { c.Stop(); continue; }
                if (c.Due(phase)) c.Step();
            }
        }

        // ---- Invoke ------------------------------------------------------------------------------

        internal static void AddInvoke(MonoBehaviour target, string method, float time, float repeat)
        {
            s_Invokes.Add(new PendingInvoke { Target = target, Method = method, Due = Time.time + time, Repeat = repeat });
        }

        internal static void CancelInvokes(MonoBehaviour target, string method)
        {
            s_Invokes.RemoveAll(i => i.Target == (object)target && (method == null || i.Method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            foreach (PendingInvoke i in s_Invokes)
                if (i.Target == (object)target && (method == null || i.Method == method)) return true;
            return false;
        }

        private static void RunInvokes()
        {
            foreach (PendingInvoke i in s_Invokes.ToArray())
            {
                if (!s_Invokes.Contains(i)) continue;
                if (!Object.IsAlive(i.Target)) { s_Invokes.Remove(i); continue; }
                if (Time.time < i.Due) continue;
                if (i.Repeat > 0f) i.Due += i.Repeat;
                else s_Invokes.Remove(i);
                MethodInfo m = Messages.Find(i.Target.GetType(), i.Method);
                if (m == null)
                {
                    Debug.LogError($"Trying to Invoke method: {i.Target.GetType().Name}.{i.Method} couldn't be called.");
                    continue;
                }
                Messages.Invoke(m, i.Target, null);
            }
        }

        // ---- Destroy -----------------------------------------------------------------------------

        internal static void QueueDestroy(Object obj, float t)
        {
            if (t > 0f) s_TimedDestroys.Add((obj, Time.time + t));
            else if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
        }

        private static void ProcessDestroys()
        {
            for (int i = s_TimedDestroys.Count - 1; i >= 0; i--)
            {
                (Object obj, float due) = s_TimedDestroys[i];
                if (!Object.IsAlive(obj)) { s_TimedDestroys.RemoveAt(i); continue; }
                if (Time.time < due) continue;
                s_TimedDestroys.RemoveAt(i);
                if (!s_DestroyQueue.Contains(obj)) s_DestroyQueue.Add(obj);
            }
            while (s_DestroyQueue.Count > 0)
            {
                Object[] batch = s_DestroyQueue.ToArray();
                s_DestroyQueue.Clear();
                foreach (Object o in batch)
                    if (Object.IsAlive(o)) Messages.Safe(o.DestroyObjectNow, o);
            }
        }
    }
}
