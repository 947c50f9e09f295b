// Stand-in for the game's IDoodadController: something a player controls while attached (a ship's helm, a cart).
public interface IDoodadController
{
}
