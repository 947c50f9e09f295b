// Stand-in for the game's VisSlot: the places a VisEquipment shows items on.
public enum VisSlot
{
    HandLeft,
    HandRight,
    BackLeft,
    BackRight,
    BackMelee,
    Chest,
    Legs,
    Helmet,
    Shoulder,
    Utility,
}
