using System;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// One remappable key: its text tokens, its config entry and its button.
internal sealed class KeyRow
{
    public string NameToken, JobToken, ShortToken;
    public Func<ConfigEntry<KeyCode>> Entry;
    public Func<ButtonConfig> Button;
    public int SpecialSlot;
    public bool Optional;
    public bool IsMjolnirThrow;
}
