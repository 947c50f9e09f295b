// Stand-in for UnityEngine's AnimationCurve and Keyframe: a curve through keys, evaluated with Hermite tangents.
using System;

namespace UnityEngine
{
    public sealed class AnimationCurve
    {
        private Keyframe[] m_keys;

        public AnimationCurve(params Keyframe[] keys)
        {
            m_keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone();
            Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
        }

        public Keyframe[] keys
        {
            get => (Keyframe[])m_keys.Clone();
            set
            {
                m_keys = value == null ? new Keyframe[0] : (Keyframe[])value.Clone();
                Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        /// <summary>A straight line from (timeStart, valueStart) to (timeEnd, valueEnd).</summary>
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public float Evaluate(float time)
        {
            if (m_keys.Length == 0) return 0f;
            // Outside the keys this stub always holds the first or last key's value, while Unity
            // follows the curve's preWrapMode and postWrapMode, which this stub lacks.
            if (time <= m_keys[0].time) return m_keys[0].value;
            Keyframe last = m_keys[m_keys.Length - 1];
            if (time >= last.time) return last.value;
            int i = 0;
            while (time > m_keys[i + 1].time) i++;
            Keyframe a = m_keys[i], b = m_keys[i + 1];
            float dt = b.time - a.time;
            if (dt <= 0f) return b.value;
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;   // stepped
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }
    }

    /// <summary>
    /// Unity's Keyframe also carries inWeight, outWeight and weightedMode, but this stub has none
    /// of them, so every segment is evaluated as plain unweighted Hermite.
    /// </summary>
    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }

        public float time { get; set; }
        public float value { get; set; }
        public float inTangent { get; set; }
        public float outTangent { get; set; }
    }
}
