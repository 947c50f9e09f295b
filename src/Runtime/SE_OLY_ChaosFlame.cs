using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Burning applied by the Chaos Flame weapons, registered with Jotunn. It lengthens the stock burn on its
    /// target to <see cref="m_burn"/> seconds, spreading the burn's remaining fire damage over that time.
    /// </summary>
    public class SE_OLY_ChaosFlame : StatusEffect
    {
        /// <summary>
        /// The status effect's name, also used to register it.
        /// </summary>
        public const string Name = "SE_OLY_ChaosFlame";

        /// <summary>
        /// Stable hash of the status effect's name.
        /// </summary>
        public static readonly int Hash = "SE_OLY_ChaosFlame".GetStableHashCode();

        private static bool s_registered;

        /// <summary>
        /// Log the first failure to lengthen the burn, not every frame, so it does not flood the log.
        /// </summary>
        private static bool s_warned;

        public float m_burn = 5f;
        private bool m_pending;

        // Stock SE_Burning's fields, by name.
        private static readonly HarmonyLib.AccessTools.FieldRef<SE_Burning, float> FireLeft
            = HarmonyLib.AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamageLeft");
        private static readonly HarmonyLib.AccessTools.FieldRef<SE_Burning, float> FirePerTick
            = HarmonyLib.AccessTools.FieldRefAccess<SE_Burning, float>("m_fireDamagePerHit");

        /// <summary>
        /// Register the status effect with Jotunn, once.
        /// </summary>
        internal static void Register()
        {
            if (s_registered) return;
            s_registered = true;
            var se = ScriptableObject.CreateInstance<SE_OLY_ChaosFlame>();
            se.name = Name;
            se.m_name = "$se_oly_chaosflame";
            se.m_icon = null;
            se.m_ttl = se.m_burn + 1f;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            Jotunn.Managers.ItemManager.Instance.AddStatusEffect(new Jotunn.Entities.CustomStatusEffect(se, fixReference: false));
        }

        /// <summary>
        /// Burn seconds as a level for <see cref="SetLevel"/>: tenths of a second, clamped to 1 to 300 seconds.
        /// </summary>
        public static short Encode(float seconds)
            => (short)Mathf.Clamp(Mathf.RoundToInt(seconds * 10f), 10, 3000);

        public override bool CanAdd(Character character)
            => character && character.GetDamageModifiers().m_fire != HitData.DamageModifier.Immune && base.CanAdd(character);

        public override void SetLevel(int itemLevel, float skillLevel)
        {
            base.SetLevel(itemLevel, skillLevel);
            if (itemLevel > 0)
                m_burn = itemLevel / 10f;
            m_ttl = m_burn + 1f;
            // Stretch now, and once more on the next update in case the burn is applied after this.
            if (!m_character) return;
            Stretch();
            m_pending = true;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (!m_pending) return;
            m_pending = false;
            Stretch();
        }

        /// <summary>
        /// Lengthen the stock burn on the character to <see cref="m_burn"/> seconds and spread its remaining fire
        /// damage over the ticks in that time.
        /// </summary>
        private void Stretch()
        {
            try
            {
                var be = m_character.GetSEMan().GetStatusEffect(SEMan.s_statusEffectBurning) as SE_Burning;
                if (!be || be.m_damageInterval <= 0f || be.m_ttl >= m_burn)
                    return;
                be.m_ttl = m_burn;
                int ticks = Mathf.Max(1, (int)(m_burn / be.m_damageInterval));
                float left = FireLeft(be);
                if (left > 0f)
                    FirePerTick(be) = left / ticks;
            }
            catch (System.Exception e)
            {
                if (s_warned) return;
                s_warned = true;
                Jotunn.Logger.LogWarning("SE_OLY_ChaosFlame: could not lengthen the burn: " + e.Message);
            }
        }
    }
}
