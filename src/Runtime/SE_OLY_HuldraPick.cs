using System;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // The pick's silver sense on the wearer: the scan timer and the pings, for the local player only and while the
    // drawn pick's quality has the sense. The detection and the effects live on PickSense, OlyPickPulse and
    // PickVeinChunks.
    public class SE_OLY_HuldraPick : SE_OLY_Power
    {
        private float m_scanTimer, m_pingTimer;
        private Component m_target;
        private static bool s_warnedSense;

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_scanTimer = 0f;
            m_pingTimer = 0f;
            m_target = null;
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            try
            {
                if (!(m_character is Player p) || p != Player.m_localPlayer) return;
                var weapon = p.GetCurrentWeapon();
                var q = Weapons.HuldraPick.IsOursFast(weapon) ? Quality.Of(weapon) : 0;
                if (q == 0 || !PickSense.Active(q))
                {
                    m_target = null;
                    m_scanTimer = 0f;
                    return;
                }

                var range = PickSense.Range;
                var pos = p.transform.position;
                m_scanTimer += dt;
                if (m_scanTimer > 1f)   // the nearest-vein scan runs once a second
                {
                    m_scanTimer = 0f;
                    var found = PickSense.Nearest(pos, range);
                    if (found != m_target)
                    {
                        var had = m_target;
                        m_target = found;
                        // A ping is due at once when a vein comes into range after none was
                        if (m_target && !had) m_pingTimer = float.MaxValue;
                    }
                }
                if (!m_target || !m_target.gameObject.activeInHierarchy) return;

                var f = Mathf.Clamp01(Utils.DistanceXZ(pos, m_target.transform.position) / range);
                var interval = Mathf.Lerp(PickSense.CloseInterval, PickSense.FarInterval, f);
                m_pingTimer += dt;
                if (m_pingTimer <= interval) return;
                m_pingTimer = 0f;
                PickSense.Ping(p, f, q);
            }
            catch (Exception e)
            {
                m_target = null;
                if (s_warnedSense) return;
                s_warnedSense = true;
                Logger.LogWarning($"Huldra Pick: silver sense failed (the pick works on without it): {e}");
            }
        }
    }
}
