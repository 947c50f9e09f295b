// Stand-in for Jotunn's ButtonConfig: a named input button bound to a key setting.
using BepInEx.Configuration;
using UnityEngine;

namespace Jotunn.Configs
{
    public class ButtonConfig
    {
        /// <summary>The button's name, as ZInput.GetButton/GetButtonDown take it.</summary>
        public string Name { get; set; }

        /// <summary>The key setting the button follows (a later change of the setting moves the button).</summary>
        public ConfigEntry<KeyCode> Config { get; set; }

        /// <summary>The localization token of the button's key hint.</summary>
        public string HintToken { get; set; }
    }
}
