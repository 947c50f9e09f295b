// Stand-in for the game's GamepadType: the kind of connected gamepad.
public enum GamepadType
{
    None,
    Xbox,
    PS4,
    PS5,
    SteamDeck,
    Generic
}
