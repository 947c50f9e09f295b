// Stand-in for the game's Tutorial: holds the raven prefab the tutorials spawn; the raven's untold texts go with it.
using UnityEngine;

public class Tutorial : MonoBehaviour
{
    public static Tutorial instance;

    public GameObject m_ravenPrefab;

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
        Raven.m_tempTexts.Clear(); // the texts still to tell end with the game session
    }
}
