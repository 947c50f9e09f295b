// Stand-in for the game's UGCType: the kind of user-made text being filtered.
public enum UGCType
{
    Text,
    PlayerName,
    ServerName,
    CharacterName
}
