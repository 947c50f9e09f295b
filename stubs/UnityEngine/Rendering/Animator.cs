// Stand-in for UnityEngine's Animator: parameters, speed, and a base layer whose states are named after
// the triggers that start them (as the game's controller names its attack states), timed by Time.time.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly List<AnimatorControllerParameter> m_params = new List<AnimatorControllerParameter>();
        private readonly Dictionary<int, float> m_values = new Dictionary<int, float>();

        // The current state, and how far through it (in state lengths) it was at m_stateSince.
        private int m_stateHash = StringToHash("Base Layer.idle");
        private float m_stateTime;
        private float m_stateSince;
        private float m_speed = 1f;

        public float speed
        {
            get => m_speed;
            set
            {
                m_stateTime = Progress();
                m_stateSince = Time.time;
                m_speed = value;
            }
        }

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

        private void Set(string name, AnimatorControllerParameterType type, float value)
        {
            int id = StringToHash(name);
            if (m_params.Find(x => x.nameHash == id) == null)
                m_params.Add(new AnimatorControllerParameter { name = name, type = type });
            m_values[id] = value;
        }

        public void SetTrigger(string name)
        {
            Set(name, AnimatorControllerParameterType.Trigger, 1f);
            // The trigger is taken at once: its state starts from the beginning.
            m_values[StringToHash(name)] = 0f;
            m_stateHash = StringToHash("Base Layer." + name);
            m_stateTime = 0f;
            m_stateSince = Time.time;
        }

        public void SetBool(string name, bool value) => Set(name, AnimatorControllerParameterType.Bool, value ? 1f : 0f);

        public void SetFloat(string name, float value) => Set(name, AnimatorControllerParameterType.Float, value);

        public void SetInteger(string name, int value) => Set(name, AnimatorControllerParameterType.Int, value);

        // ---- states ------------------------------------------------------------------------

        // Every state here is one second long.
        private float Progress() => m_stateTime + (Time.time - m_stateSince) * m_speed;

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) =>
            new AnimatorStateInfo { fullPathHash = m_stateHash, normalizedTime = Progress() };

        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;

        /// <summary>States change at once here, so there is no blend between two.</summary>
        public bool IsInTransition(int layerIndex) => false;
    }

    public sealed class RuntimeAnimatorController : Object
    {
    }
}
