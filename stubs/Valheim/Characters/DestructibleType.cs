// Stand-in for the game's DestructibleType: kinds of hittable things.
public enum DestructibleType
{
}
