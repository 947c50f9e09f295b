// Stand-in for UnityEngine's Animator: parameters, speed and the current/next state a host or game code plays.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> m_params = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> m_values = new Dictionary<int, float>();
        private AnimatorStateInfo m_current;
        private AnimatorStateInfo m_next;
        private bool m_inTransition;

        public float speed { get; set; } = 1f;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public AnimatorControllerParameter[] parameters => m_params.ToArray();

        /// <summary>Unity's hash of a name: its CRC-32, as an int.</summary>
        public static int StringToHash(string name)
        {
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            return (int)~crc;
        }

        // ---- parameters --------------------------------------------------------------------

        private void Set(string name, int id, AnimatorControllerParameterType type, float value)
        {
            AnimatorControllerParameter p = m_params.Find(x => x.nameHash == id);
            if (p == null)
            {
                if (name == null) return;   // an unknown hash cannot be named: Unity ignores it too
                m_params.Add(new AnimatorControllerParameter { name = name, type = type });
            }
            m_values[id] = value;
        }

        private float Get(int id) => m_values.TryGetValue(id, out float v) ? v : 0f;

        public void SetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, 1f);
        public void SetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, 1f);
        public void ResetTrigger(string name) => Set(name, StringToHash(name), AnimatorControllerParameterType.Trigger, 0f);
        public void ResetTrigger(int id) => Set(null, id, AnimatorControllerParameterType.Trigger, 0f);

        public void SetBool(string name, bool value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public void SetBool(int id, bool value) => Set(null, id, AnimatorControllerParameterType.Bool, value ? 1f : 0f);
        public bool GetBool(string name) => Get(StringToHash(name)) != 0f;
        public bool GetBool(int id) => Get(id) != 0f;

        public void SetFloat(string name, float value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Float, value);
        public void SetFloat(int id, float value) => Set(null, id, AnimatorControllerParameterType.Float, value);
        public float GetFloat(string name) => Get(StringToHash(name));
        public float GetFloat(int id) => Get(id);

        public void SetInteger(string name, int value) => Set(name, StringToHash(name), AnimatorControllerParameterType.Int, value);
        public void SetInteger(int id, int value) => Set(null, id, AnimatorControllerParameterType.Int, value);
        public int GetInteger(string name) => (int)Get(StringToHash(name));
        public int GetInteger(int id) => (int)Get(id);

        // ---- states ------------------------------------------------------------------------

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => m_current;

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => m_inTransition ? m_next : default;

        public bool IsInTransition(int layerIndex) => m_inTransition;

        /// <summary>Enters a state at once ("Layer.State", or a state of the base layer). The state's
        /// tag and length (seconds) are those the game's controller would give it.</summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f)
        {
            m_current = State(stateName, normalizedTime);
            m_inTransition = false;
        }

        /// <summary>Blends into a state: it is the next state until the blend is over.</summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f)
        {
            m_next = State(stateName, normalizedTimeOffset);
            m_inTransition = true;
        }

        internal static AnimatorStateInfo State(string stateName, float normalizedTime)
        {
            string full = stateName.Contains(".") ? stateName : "Base Layer." + stateName;
            string shortName = full.Substring(full.LastIndexOf('.') + 1);
            return new AnimatorStateInfo
            {
                fullPathHash = StringToHash(full),
                shortNameHash = StringToHash(shortName),
                normalizedTime = normalizedTime,
                length = 1f,
                speed = 1f,
            };
        }
    }

    public sealed class RuntimeAnimatorController : Object
    {
        public RuntimeAnimatorController() { name = ""; }
    }
}
