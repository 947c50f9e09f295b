// Stand-in for the game's IProjectile: what a spawned projectile (or on-hit object) is set up through.
using UnityEngine;

internal interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}
