// Stand-in for UnityEngine's Coroutine: an IEnumerator stepped by the frame loop until it ends.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Seconds, EndOfFrame, FixedUpdate, Other }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Routine;
        internal bool m_Done;
        internal Wait m_Wait;
        internal float m_Until;
        internal int m_LastStepFrame = -1;
        // A coroutine (nested or started) this one waits for.
        internal Coroutine m_WaitingOn;
        // A nested IEnumerator's coroutine, stopped with this one.
        internal Coroutine m_Nested;
        internal readonly List<Coroutine> m_Waiters = new List<Coroutine>();

        private Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            owner.m_Coroutines.Add(c);
            EngineLoop.s_Coroutines.Add(c);
            c.Step();
            return c;
        }

        internal bool OwnerGone => !Object.IsAlive(m_Owner) || m_Owner.m_GameObject == null || !m_Owner.m_GameObject.activeInHierarchy;

        /// <summary>Runs the routine to its next yield (and on through nested routines that end at once).</summary>
        internal void Step()
        {
            while (!m_Done)
            {
                if (OwnerGone) { Stop(); return; }
                m_LastStepFrame = Time.frameCount;
                m_Wait = Wait.None;
                m_WaitingOn = null;
                m_Nested = null;
                bool more;
                try
                {
                    more = m_Routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e, m_Owner);
                    more = false;
                }
                if (m_Done) return;
                if (!more) { Finish(); return; }

                object y = m_Routine.Current;
                switch (y)
                {
                    case null:
                        m_Wait = Wait.NextFrame;
                        return;
                    case WaitForSeconds w:
                        m_Wait = Wait.Seconds;
                        m_Until = Time.time + w.m_Seconds;
                        return;
                    case WaitForEndOfFrame _:
                        m_Wait = Wait.EndOfFrame;
                        return;
                    // Resumed once per frame, after the single FixedUpdate pass of
                    // EngineLoop.Frame; Unity resumes it after each of its zero or more fixed
                    // steps in a frame.
                    case WaitForFixedUpdate _:
                        m_Wait = Wait.FixedUpdate;
                        return;
                    case Coroutine other:
                        if (other.m_Done) { m_Wait = Wait.NextFrame; return; }
                        m_Wait = Wait.Other;
                        m_WaitingOn = other;
                        other.m_Waiters.Add(this);
                        return;
                    case IEnumerator nested:
                        if (OwnerGone) { Stop(); return; }
                        Coroutine child = Start(m_Owner, nested);
                        if (child.m_Done) continue;   // ended at once: carry on in this frame
                        m_Wait = Wait.Other;
                        m_WaitingOn = child;
                        m_Nested = child;
                        child.m_Waiters.Add(this);
                        return;
                    default:
                        m_Wait = Wait.NextFrame;
                        return;
                }
            }
        }

        /// <summary>Whether the frame loop should step it in the given phase now.</summary>
        internal bool Due(Wait phase)
        {
            if (m_Done || m_Wait != phase && !(phase == Wait.NextFrame && m_Wait == Wait.Seconds)) return false;
            if (m_Wait == Wait.EndOfFrame || m_Wait == Wait.FixedUpdate) return true;
            if (m_LastStepFrame >= Time.frameCount) return false;
            return m_Wait == Wait.NextFrame || Time.time >= m_Until;
        }

        private void Finish()
        {
            m_Done = true;
            Detach();
            foreach (Coroutine w in m_Waiters.ToArray())
                if (!w.m_Done && w.m_WaitingOn == this) w.Step();
            m_Waiters.Clear();
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            Detach();
            m_Nested?.Stop();
        }

        private void Detach()
        {
            m_Owner?.m_Coroutines.Remove(this);
            EngineLoop.s_Coroutines.Remove(this);
        }
    }
}
