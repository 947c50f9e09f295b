using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>The new-UI side fade. A busy window (5s by default) with a 0.6s fade-out and a 0.15s
/// fade-in. The left cluster fades once the player has been idle; the right side follows it,
/// unless the armor ring or a rune holds it up.</summary>
internal static class HudFade
{
    public static float Left = 1f, Right = 1f;

    private static float s_lastBusy = -999f, s_rightPopUntil = -999f, s_runePopUntil = -999f;
    private static float s_hp = -1f, s_hpMovedAt = -999f, s_maxHp = -1f;
    private static bool s_gpCooling, s_armorFull, s_hadWeapon;
    /// <summary>Something made the window pop — an attack, a hit, a weapon drawn. Those snap back to
    /// full in one frame; otherwise the fade only eases in.</summary>
    private static bool s_pop;

    /// <summary>A Guardian rune came off cooldown — the power bar is worth looking at for a bit.</summary>
    public static void RuneReady() => s_runePopUntil = Time.time + After;

    /// <summary>Until when the quiver's arrow row stays up with no bow in hand.</summary>
    public static float ArrowRowUntil = -999f;

    /// <summary>An arrow was switched: the row and the side it sits on stay up for a busy window.</summary>
    public static void ArrowSwitched()
    {
        ArrowRowUntil = s_rightPopUntil = Time.time + After;
        Busy(false);
    }

    /// <summary>Health without a dot — gone if it has sat still a while and is nowhere near low.</summary>
    private const float FadeOut = 0.6f, FadeIn = 0.15f, HealthStill = 12f;
    /// <summary>Set from outside while a cooldown is running on the health bar; cleared every tick.</summary>
    public static bool Cooling;

    /// <summary>How dim the bars get once faded.</summary>
    private static float Faded => HudSettings.FadeLook != null
        && HudSettings.FadeLook.Value == HudSettings.FadedLook.Faint ? 0.25f : 0f;

    private static float After =>
        HudSettings.FadeAfter != null ? Mathf.Max(1f, HudSettings.FadeAfter.Value) : 5f;

    public static void Tick(Player p, float dt)
    {
        float now = Time.time;
        s_pop = false;
        float hp = p.GetHealth(), max = p.GetMaxHealth();
        // A drop in health means a hit landed — that pops, like being shot in a shooter.
        if (s_hp >= 0 && hp < s_hp - 0.01f) Busy(true);
        if (Mathf.Abs(hp - s_hp) > 0.01f || Mathf.Abs(max - s_maxHp) > 0.01f) s_hpMovedAt = now;
        s_hp = hp; s_maxHp = max;
        float low = HudSettings.LowHealth != null ? HudSettings.LowHealth.Value / 100f : 0.25f;
        bool busy = (hp < max * 0.995f && (now - s_hpMovedAt < HealthStill || hp < max * low))
            || p.GetStamina() < p.GetMaxStamina() * 0.995f;
        float maxEi = p.GetMaxEitr();
        if (maxEi > 0.01f && p.GetEitr() < maxEi * 0.995f) busy = true;
        // Swinging the weapon is the clearest "I am in a fight" there is.
        if (p.InAttack()) Busy(true);
        // A cooldown on the health bar holds the whole HUD rather than fading out under the player.
        if (Cooling) busy = true;
        Cooling = false;

        // A Guardian power whose effect is still running keeps the HUD busy, and the power coming
        // off cooldown nudges the window back.
        p.GetGuardianPowerHUD(out StatusEffect gp, out float cd);
        if (gp)
        {
            StatusEffect se = p.GetSEMan().GetStatusEffect(gp.NameHash());
            if (se && se.m_ttl > 0 && se.GetRemaningTime() > 0) busy = true;
            bool cooling = cd > 0;
            if (s_gpCooling && !cooling) Busy(false); // just became usable — a gentle nudge
            s_gpCooling = cooling;
        }

        // A weapon coming out is a busy frame. Judged against the unarmed fallback rather than an
        // empty hand.
        bool armed = HudRight.InHand(p) || (p.GetCurrentWeapon() != null
            && p.GetCurrentWeapon() != p.m_unarmedWeapon?.m_itemData);
        if (armed && !s_hadWeapon) Busy(true);
        s_hadWeapon = armed;

        if (busy) s_lastBusy = now;

        // The left cluster fades once the busy window has run out, unless idle fading is off.
        bool idle = HudSettings.FadeIdle is not { Value: false } && now - s_lastBusy >= After;
        float wantLeft = idle ? Faded : 1f;

        // The armor ring holds the right side up while it is filling, and for another stretch once
        // it has just filled. Runes behave the same: their own window.
        bool armorFull = false, wantFull = false;
        if (HudRight.ArmorState(out _, out bool full, out float fill)) { wantFull = full && fill < 0.999f; armorFull = full; }
        if (armorFull && !s_armorFull) s_rightPopUntil = now + After;
        s_armorFull = armorFull;

        bool dim = wantLeft < 1f; // the left cluster is out of the way — the rest may follow.
        float wantRight = wantFull || now < s_rightPopUntil || now < s_runePopUntil
            ? 1f : (dim ? Faded : 1f);

        Left = Step(Left, wantLeft, dt);
        Right = Step(Right, wantRight, dt);
    }

    /// <summary>Bring the window back. A pop also snaps the bars to full in one frame.</summary>
    private static void Busy(bool pop)
    {
        s_lastBusy = Time.time;
        if (pop) s_pop = true;
    }

    /// <summary>Fading in takes 0.15s unless a pop snaps it; fading out takes 0.6s.</summary>
    private static float Step(float cur, float want, float dt)
    {
        if (want > cur) return s_pop ? want : Mathf.MoveTowards(cur, want, dt / FadeIn);
        return Mathf.MoveTowards(cur, want, dt / FadeOut);
    }

    /// <summary>HUD toggled back on — start the window afresh rather than fading in already spent.</summary>
    public static void Reset()
    {
        Left = Right = 1f;
        s_lastBusy = Time.time;
        s_hp = -1f; // re-learn the health change rather than counting the fade-out as a hit
    }
}

/// <summary>Flags the left cluster on a stamina or eitr failure — whichever bar ran dry last.</summary>
[HarmonyPatch(typeof(Hud), "StaminaBarEmptyFlash")]
internal static class HudStaminaFlashPatch
{
    private static void Postfix() => HudLeft.Lacking(false);
}

[HarmonyPatch(typeof(Hud), "EitrBarEmptyFlash")]
internal static class HudEitrFlashPatch
{
    private static void Postfix() => HudLeft.Lacking(true);
}
