// Stand-in for Jotunn's InputManager: registers mods' buttons into the game's ZInput, bound to the
// key of their ButtonConfig setting (and rebound when that setting changes).
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Managers
{
    public class InputManager
    {
        private static InputManager s_instance;
        public static InputManager Instance => s_instance ??= new InputManager();

        private readonly Dictionary<string, ButtonConfig> m_buttons = new Dictionary<string, ButtonConfig>();

        /// <summary>Adds the button to ZInput under its Name, so ZInput.GetButton(Name) reads its key.</summary>
        public void AddButton(string modGuid, ButtonConfig button)
        {
            if (button == null || string.IsNullOrEmpty(button.Name))
            {
                Logger.LogError($"{modGuid}: failed to add a button: it has no name");
                return;
            }
            if (m_buttons.ContainsKey(button.Name))
            {
                Logger.LogWarning($"{modGuid}: failed to add button {button.Name}: one of that name exists");
                return;
            }
            m_buttons[button.Name] = button;
            ZInput.instance.AddButton(button.Name, KeyOf(button));
            if (button.Config != null)
            {
                button.Config.SettingChanged += (_, __) =>
                {
                    if (m_buttons.TryGetValue(button.Name, out ButtonConfig b) && b == button)
                        ZInput.instance.AddButton(button.Name, KeyOf(button));
                };
            }
        }

        private static KeyCode KeyOf(ButtonConfig button) => button.Config != null ? button.Config.Value : KeyCode.None;
    }
}
