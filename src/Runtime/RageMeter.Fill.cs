/*
 * Fills the rage gauge from hits the wearer lands, damage taken from creatures, and parries, all
 * through Add, which clamps to 0..100 and snaps to 100 with one flash at FullAt. While the burst
 * is active, fills stop and hits heal instead.
 */
using System;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// ---------------- filling ----------------
internal static partial class RageMeter
{
    /// <summary>Hook: a hit the local player landed on a non-player. Routed through HarmonyPatches.</summary>
    public static void OnHitDealt(Character target, HitData hit)
    {
        var p = s_player;
        if (!Wearing || !p || hit == null || !target) return;
        if (hit.GetAttacker() != p) return;          // only the wearer's own hits
        if (target.IsPlayer() || target.IsTamed() || target.IsDead()) return;

        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;

        // While burning, a hit heals instead: at most once per frame, each heal spending one unit
        // of the heal budget.
        if (Active)
        {
            float heal = RageSettings.Heal(ActiveLevel);
            if (heal <= 0f || s_healBudget < 1f || s_lastHealFrame == Time.frameCount) return;
            s_healBudget -= 1f;
            s_lastHealFrame = Time.frameCount;
            p.Heal(p.GetMaxHealth() * heal);
            return;
        }

        float targetMax = target.GetMaxHealth();
        // A flat PerHit plus PerFifth per fifth of the target's max health; 40 damage on 200
        // health adds exactly PerFifth.
        float pts = RageSettings.PerHit
            + (targetMax > 0 ? RageSettings.PerFifth * (damage / targetMax) / 0.2f : 0f);
        // Also capped by what remains of the per-second hit budget, which TickPlayer refills.
        pts = Mathf.Min(new[] { pts, RageSettings.MaxPerHit, s_hitBudget });
        if (pts <= 0f) return;
        s_hitBudget -= pts;
        Add(pts);
    }

    /// <summary>Hook: damage taken by the LOCAL player.</summary>
    public static void OnDamageTaken(Character me, float damage, Character attacker)
    {
        if (!Wearing || Active || damage <= 0f) return;
        if (!me || me != s_player) return;
        if (!attacker || attacker.IsPlayer() || attacker.IsTamed()) return;

        float maxHp = me.GetMaxHealth();
        if (maxHp <= 0f) return;
        // PerTaken per 2.5% of max health lost; 10 damage on 100 max health gives 4 × PerTaken.
        Add(Mathf.Min(RageSettings.MaxPerTaken, RageSettings.PerTaken * (damage / maxHp) / 0.025f));
    }

    public static void OnParry()
    {
        if (!Wearing || Active) return;
        Add(RageSettings.PerParry);
    }

    /// <summary>Single choke point for filling: +points, clamped, plus the one-shot full flash.</summary>
    public static void Add(float pts)
    {
        if (Active || pts <= 0f || float.IsNaN(pts)) return;
        Bar = Mathf.Clamp(Bar + pts, 0f, 100f);
        s_lastFill = Time.time;
        // s_wasFull limits the flash to once per filling; TickPlayer clears it when Bar drops
        // below FullAt.
        if (Bar >= FullAt && !s_wasFull)
        {
            Bar = 100f;                  // don't sit on 99.5
            s_wasFull = true;
            FullFlashAt = Time.time;
        }
    }

    /// <summary>Admin gauge: set the bar directly.</summary>
    public static void SetBar(float v)
    {
        Bar = Mathf.Clamp(v, 0f, 100f);
        s_wasFull = false;
        // With s_wasFull cleared, this tiny Add snaps the bar to 100 and flashes.
        if (Bar >= FullAt)
            Add(0.0001f);
        Save(Player.m_localPlayer, force: true);
    }
}
