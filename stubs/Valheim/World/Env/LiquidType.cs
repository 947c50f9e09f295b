// Stand-in for the game's LiquidType: water, tar, or either.
public enum LiquidType
{
    Water,
    Tar,
    All = 10
}
