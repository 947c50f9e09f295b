// Stand-in for the game's IProjectile: what a spawned projectile is set up through.
public interface IProjectile
{
}
