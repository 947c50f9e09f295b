// Stand-in for the game's VisSlot: the visual equipment slots.
public enum VisSlot
{
}
