// Stand-in for Jotunn's CustomStatusEffect: a game StatusEffect that Jotunn registers into ObjectDB.
namespace Jotunn.Entities
{
    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; set; }

        /// <summary><paramref name="fixReference"/>: whether Mock references inside the effect need resolving (none are, here).</summary>
        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference = false)
        {
            StatusEffect = statusEffect;
        }
    }
}
