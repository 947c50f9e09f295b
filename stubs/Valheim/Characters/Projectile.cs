// Stand-in for the game's Projectile: a flying projectile that hits what it meets.
using UnityEngine;
public class Projectile : MonoBehaviour, IProjectile
{
}
