// Stand-in for the game's Inventory: a grid of item stacks.
using UnityEngine;
public class Inventory
{
}
