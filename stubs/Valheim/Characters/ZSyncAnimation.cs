// Stand-in for the game's ZSyncAnimation: animator parameters synced over the network.
using UnityEngine;
public class ZSyncAnimation : MonoBehaviour
{
}
