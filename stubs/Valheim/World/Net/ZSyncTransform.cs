// Stand-in for the game's ZSyncTransform: would sync the object's pose over the network; with one local peer nothing to do.
using UnityEngine;

public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
}
