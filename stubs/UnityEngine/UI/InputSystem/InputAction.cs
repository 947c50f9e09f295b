// Stand-in for UnityEngine.InputSystem's InputAction: a named action and its bindings (no input processing).
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        private InputBinding[] m_bindings;

        public InputAction(string name = null, string binding = null)
        {
            this.name = name;
            m_bindings = string.IsNullOrEmpty(binding) ? new InputBinding[0] : new[] { new InputBinding(binding) };
        }

        public string name { get; }

        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(m_bindings);
    }
}
