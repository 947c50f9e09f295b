// Stand-in for the game's Valheim.SettingsGui.GamepadGlyphs: which button pictures the settings choose.
namespace Valheim.SettingsGui
{
    public enum GamepadGlyphs
    {
        Default,
        Xbox,
        Playstation
    }
}
