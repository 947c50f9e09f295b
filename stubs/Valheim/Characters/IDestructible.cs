// Stand-in for the game's IDestructible: anything that takes a HitData.
public interface IDestructible
{
    void Damage(HitData hit);

    DestructibleType GetDestructibleType();
}
