// Stand-in for Jotunn's InputManager: mods' buttons registered into the game's ZInput, following their key settings.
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
            // A button added again under the same name (a plug-in loaded anew) takes the place of the old one.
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
