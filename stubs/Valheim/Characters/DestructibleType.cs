// Stand-in for the game's DestructibleType: the kinds of hittable things, as flags.
using System;

[Flags]
public enum DestructibleType
{
    None = 0,
    Default = 1,
    Tree = 2,
    Character = 4,
    Everything = 7,
}
