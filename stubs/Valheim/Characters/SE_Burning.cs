// Stand-in for the game's SE_Burning: fire damage over time.
using UnityEngine;
public class SE_Burning : StatusEffect
{
}
