// Stand-in for Jotunn's CustomStatusEffect: a game StatusEffect that Jotunn registers into ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; set; }

        /// <summary>Whether references inside the effect still need resolving (kept; nothing is mocked here).</summary>
        public bool FixReference { get; set; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false)
        {
            StatusEffect = statusEffect;
            FixReference = fixReference;
        }
    }
}
