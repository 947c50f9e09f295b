// Stand-in for the game's SE_Stats: a status effect that changes regen, stamina use, damage and resistances.
using UnityEngine;
public class SE_Stats : StatusEffect
{
}
