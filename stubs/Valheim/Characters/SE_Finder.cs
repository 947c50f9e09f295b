// Stand-in for the game's SE_Finder: the Wishbone's status effect, pinging nearer or farther as buried treasure is near.
public class SE_Finder : StatusEffect
{
    public EffectList m_pingEffectNear = new EffectList();
    public EffectList m_pingEffectMed = new EffectList();
    public EffectList m_pingEffectFar = new EffectList();
}
