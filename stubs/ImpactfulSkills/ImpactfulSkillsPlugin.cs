// Stand-in for ImpactfulSkills' plug-in class: its id and its Forging settings (Lightweight forging).
using BepInEx;

namespace ImpactfulSkills
{
    [BepInPlugin("SkillsAuthor.ImpactfulSkills", "ImpactfulSkills", "1.2.0")]
    public class ImpactfulSkillsPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            // A Lightweight-forged item carries the mark "SkillsAuthor.ImpactfulSkills.Lightweight" in its
            // custom data and loses this share of its movement penalty.
            Config.Bind("Forging", "EnableForging", true);
            Config.Bind("Forging", "EnableLightweight", true);
            Config.Bind("Forging", "LightweightMovementPenaltyReduction", 0.5f);
        }
    }
}
