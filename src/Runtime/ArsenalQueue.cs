using System;
using System.Collections.Generic;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Queued actions, run by Tick once they are due.
    /// </summary>
    internal static class ArsenalQueue
    {
        private struct Job { public Action Run; public float At; public int Frame; }
        private static readonly List<Job> s_jobs = new List<Job>();
        // Held across the invocation loop to avoid per-tick allocation.
        private static readonly List<Job> s_due = new List<Job>();

        public static void Add(Action a) => Add(a, 0f);

        public static void Add(Action a, float delay)
        {
            if (a == null) return;
            // Never runs in the frame it was queued.
            s_jobs.Add(new Job { Run = a, At = UnityEngine.Time.time + UnityEngine.Mathf.Max(0f, delay),
                Frame = UnityEngine.Time.frameCount });
        }

        public static int Count => s_jobs.Count;

        /// <summary>Runs due jobs.</summary>
        public static void Tick()
        {
            if (s_jobs.Count == 0) return;
            float now = UnityEngine.Time.time;
            int frame = UnityEngine.Time.frameCount;
            for (int i = s_jobs.Count - 1; i >= 0; i--)
            {
                Job j = s_jobs[i];
                if (j.Frame >= frame || j.At > now) continue;
                s_due.Add(j);
                s_jobs.RemoveAt(i);
            }
            for (int i = s_due.Count - 1; i >= 0; i--)
            {
                try { s_due[i].Run(); }
                catch (Exception ex) { Jotunn.Logger.LogWarning($"queued action failed: {ex}"); }
            }
            s_due.Clear();
        }

        /// <summary>Drops all queued actions.</summary>
        public static void Clear() => s_jobs.Clear();
    }
}
