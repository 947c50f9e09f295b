// Stand-in for BepInEx's ThreadingHelper: runs queued actions on the main thread in the next Update.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public sealed class ThreadingHelper : MonoBehaviour
    {
        private static ThreadingHelper s_instance;
        private readonly object m_lock = new object();
        private List<Action> m_queue = new List<Action>();

        public static ThreadingHelper Instance
        {
            get
            {
                if (!s_instance) s_instance = new GameObject("BepInEx_ThreadingHelper").AddComponent<ThreadingHelper>();
                return s_instance;
            }
        }

        private void Awake()
        {
            if (!s_instance) s_instance = this;
        }

        /// <summary>Queues <paramref name="action"/> to run on the main thread during the next Update.</summary>
        public void StartSyncInvoke(Action action)
        {
            if (action == null) throw new ArgumentNullException(nameof(action));
            lock (m_lock) m_queue.Add(action);
        }

        private void Update()
        {
            List<Action> run;
            lock (m_lock)
            {
                if (m_queue.Count == 0) return;
                run = m_queue;
                m_queue = new List<Action>();
            }
            foreach (Action a in run)
            {
                // Errors go to the console, not to BepInEx's logger, and the remaining queued
                // actions still run.
                try { a(); }
                catch (Exception e) { Console.WriteLine("[Error  :   BepInEx] " + e); }
            }
        }

        private void OnDestroy()
        {
            if (s_instance == this) s_instance = null;
        }
    }
}
