// Stand-in for the ConfigurationManagerAttributes class Jotunn ships: menu hints and server-sync flags, as a ConfigDescription tag.
public class ConfigurationManagerAttributes
{
    /// <summary>Higher orders are shown first within a section.</summary>
    public int? Order;

    /// <summary>False hides the setting from the menu.</summary>
    public bool? Browsable;

    /// <summary>True shows the setting only among the advanced ones.</summary>
    public bool? IsAdvanced;

    /// <summary>True shows the setting but lets nobody change it.</summary>
    public bool? ReadOnly;

    /// <summary>Set by Jotunn for settings synchronized with the server (only an admin may change them).</summary>
    public bool IsAdminOnly { get; set; }

    /// <summary>Whether this player may change an admin-only setting: true for the host of a local game.</summary>
    public bool IsUnlocked { get; internal set; } = true;
}
