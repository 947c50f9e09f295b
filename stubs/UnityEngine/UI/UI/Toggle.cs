// Stand-in for UnityEngine.UI's Toggle: an on/off control that reports changes through onValueChanged.
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }

        private bool m_isOn;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        /// <summary>Setting a different value raises onValueChanged.</summary>
        public bool isOn
        {
            get => m_isOn;
            set
            {
                if (m_isOn == value) return;
                m_isOn = value;
                onValueChanged?.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            m_isOn = value;
        }
    }
}
