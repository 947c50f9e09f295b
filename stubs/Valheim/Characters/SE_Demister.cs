// Stand-in for the game's SE_Demister: the Wisplight's status effect, which spawns its mist-clearing ball.
using UnityEngine;

public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;

    private GameObject m_ballInstance;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab && character)
            m_ballInstance = Instantiate(m_ballPrefab, character.GetCenterPoint(), Quaternion.identity);
    }

    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        // The ball is set one unit above the center each frame, unlike the game's ball, which
        // flies after it.
        if (m_ballInstance && m_character) m_ballInstance.transform.position = m_character.GetCenterPoint() + Vector3.up;
    }

    public override void Stop()
    {
        base.Stop();
        if (m_ballInstance) Destroy(m_ballInstance);
    }
}
