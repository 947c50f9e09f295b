using System;
using System.Globalization;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>
/// Spartan Rage's gauge and its runtime. The bar is a number 0..100 kept on the wearer's Player.m_customData, so
/// it survives logout. Other players see its state through a public ZDO value.
/// </summary>
internal static partial class RageMeter
{
    public const string SaveKey = "oly_rage_bar";

    /// <summary>Full shows as 100, so a float that lands just under it must not strand the gauge there.</summary>
    private const float FullAt = 99.5f;

    private const float GuardSeconds = 2f;         // ignore a stray second click right after a start
    private const float NeedHalfEvery = 5f;
    private const float BleedAfter = 20f;          // how long it has to go without filling before it starts to cool

    /// <summary>Public, so observers can read it.</summary>
    public static readonly int ZdoKey = StringExtensionMethods.GetStableHashCode("oly_rage");

    /// <summary>This machine is wearing the armour: the set's status effect is on.</summary>
    public static bool Wearing;

    public static float Bar;                       // 0..100
    public static bool Active;
    public static int SetLevel = 1;                // tier worn now
    public static int ActiveLevel = 1;             // tier the burn cost was quoted in
    public static float FullFlashAt = -100f;       // drives the little flash when it reads full

    private static Player s_player;
    private static ZNetView s_nview;
    private static bool s_dead;
    private static bool s_wasFull;
    private static float s_needHalfAt = -100f;
    private static float s_lastFill;
    private static int s_lastZdo = -1;
    private static int s_lastSaved = -1;
    private static float s_hitBudget, s_healBudget;
    private static float s_guardUntil;
    private static int s_lastHealFrame = -1;

    // ---------------- the ZDO: what other players see ----------------

    /// <summary>Encodes the bar in 5s, whether it burns, and the level.</summary>
    public static int ZdoValue(int bar5, bool active, int level)
    {
        return Mathf.Clamp(bar5, 0, 100) | (active ? 1 << 7 : 0) | (Mathf.Clamp(level, 0, 15) << 8);
    }

    /// <summary>Inverse of ZdoValue.</summary>
    public static void Decode(int v, out int bar5, out bool active, out int level)
    {
        bar5 = v & 0x7F;
        active = (v & (1 << 7)) != 0;
        level = (v >> 8) & 0xF;
    }

    // ---------------- the tick ----------------

    /// <summary>Called every frame from the Player.Update postfix. Cheap when there is no local player.</summary>
    public static void Tick()
    {
        var p = Player.m_localPlayer;
        if (!p)
        {
            if (s_player != null) Forget();
            return;
        }
        try
        {
            if (!ReferenceEquals(p, s_player)) Adopt(p);
            TickPlayer(p, Time.deltaTime);
        }
        catch (Exception e)
        {
            SE_OLY_RageSet.WarnOnce("the Rage bar", e);
        }
    }

    private static void Adopt(Player p)
    {
        s_player = p;
        s_nview = p.GetComponent<ZNetView>();
        Active = false; ActiveLevel = 1; s_dead = false;
        s_lastZdo = -1; s_lastFill = Time.time;
        s_hitBudget = RageSettings.MaxPerSecond; s_healBudget = RageSettings.HealsPerSecond;
        s_guardUntil = 0f;
        Bar = 0f;
        if (p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out var raw) &&
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
            Bar = Mathf.Clamp(v, 0f, 100f);
        s_wasFull = Bar >= FullAt;   // a full bar restored from the save doesn't re-flash
        s_lastSaved = Mathf.FloorToInt(Bar);
    }

    private static void Forget()
    {
        s_player = null; s_nview = null;
        Wearing = false; Active = false;
        // The gauge itself was already saved as it changed; dropping the player is not a reason to zero it.
    }

    private static void TickPlayer(Player p, float dt)
    {
        var sem = p.GetSEMan();
        var set = sem?.GetStatusEffect(SE_OLY_RageSet.Hash) as SE_OLY_RageSet;
        Wearing = set != null && RageSettings.On;
        // This machine's worn tier; tier 1 when the set is not on.
        SetLevel = set != null ? Quality.Clamp(set.Level) : 1;

        if (p.IsDead())
        {
            if (!s_dead)
            {
                s_dead = true;
                if (Active) Stop(p, quiet: true);
                if (RageSettings.DeathEmpties) Bar = 0f;
                Save(p, force: true);
            }
            WriteZdo(0);
            return;
        }
        s_dead = false;

        s_hitBudget = Mathf.Min(RageSettings.MaxPerSecond, s_hitBudget + RageSettings.MaxPerSecond * dt);
        s_healBudget = Mathf.Min(RageSettings.HealsPerSecond, s_healBudget + RageSettings.HealsPerSecond * dt);

        // The effect can vanish under us — removed with the armour, or expired. The bar goes with it.
        if (Active)
        {
            var burn = sem?.GetStatusEffect(SE_OLY_Rage.Hash) as SE_OLY_Rage;
            if (!Wearing) Stop(p, quiet: true);
            else if (!burn) { if (Bar < 1f) Bar = 0f; Active = false; }
            else
            {
                burn.Apply();
                Bar -= 100f / RageSettings.FullTime(ActiveLevel) * dt;
                if (Bar <= 0f) { Bar = 0f; Stop(p, quiet: true); }
            }
        }
        else if (RageSettings.Bleed > 0f && Bar > 0f && Time.time - s_lastFill > BleedAfter)
        {
            Bar = Mathf.Max(0f, Bar - RageSettings.Bleed * dt);
        }

        const float full = FullAt;
        if (Bar < full) s_wasFull = false;

        // The button toggles; with auto start on, a full bar starts it on its own.
        if (Controls.Pressed(Controls.RageButton) || PadCombos.ArmorPressed()) Toggle(p);
        else if (!Active && Wearing && Controls.RageAutoStart != null && Controls.RageAutoStart.Value && Bar >= full)
            TryStart(p, quiet: true);

        Save(p, force: false);
        WriteZdo(Wearing ? ZdoValue(Bar5(), Active, SetLevel) : 0);
    }

    /// <summary>The bar as whole 5-point steps, clamped to 0..100.</summary>
    public static int Bar5() => Mathf.Clamp(Mathf.FloorToInt(Bar / 5f + 0.0001f) * 5, 0, 100);

    private static void Toggle(Player p)
    {
        if (Active)
        {
            // The second click of the one that just started it must not end it.
            if (Time.time < s_guardUntil) return;
            Stop(p, quiet: false);
        }
        else
        {
            TryStart(p, quiet: false);
        }
    }

    /// <summary>Start the burst. Needs the armour, a living wearer and enough points.</summary>
    public static bool TryStart(Player p, bool quiet)
    {
        if (!p || !Wearing || Active || p.IsDead() || Time.time < s_guardUntil) return false;

        float min = RageSettings.MinStart;
        if (Bar + 0.001f < min)
        {
            if (!quiet && Time.time - s_needHalfAt >= NeedHalfEvery)
            {
                s_needHalfAt = Time.time;
                string msg = Mathf.Approximately(min, 50f)
                    ? "$oly_rage_needhalf"
                    : Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_rage_needfmt").Replace("{0}", min.ToString("0"));
                p.Message(MessageHud.MessageType.Center, msg);
            }
            return false;
        }

        var sem = p.GetSEMan();
        var burn = OlympianArsenal.Armor.RageArmor.RageEffect;
        if (sem == null || !burn) return false;

        bool already = Bar >= FullAt;
        int level = SetLevel;

        // When adding returns nothing, read the effect back.
        var se = sem.AddStatusEffect(burn, true) as SE_OLY_Rage
            ?? sem.GetStatusEffect(SE_OLY_Rage.Hash) as SE_OLY_Rage;
        if (!se) return false;
        se.Begin(level, Bar / 100f * RageSettings.FullTime(level));

        Active = true;
        ActiveLevel = level;
        s_guardUntil = Time.time + GuardSeconds;

        float roarAt = already ? RageSettings.RoarRadius(level) : 0f;   // a start from a partial bar doesn't roar
        if (roarAt > 0f) RageRoar.Roar(p, roarAt);
        SpartanBond.OnRageStart(p, already);

        WriteZdo(ZdoValue(Bar5(), true, SetLevel));
        return true;
    }

    /// <summary>End the burst early (or on death) by removing its status effect.</summary>
    public static void Stop(Player p, bool quiet)
    {
        Active = false;
        try
        {
            var sem = p ? p.GetSEMan() : null;
            if (sem != null) sem.RemoveStatusEffect(SE_OLY_Rage.Hash, quiet);
        }
        catch (Exception e)
        {
            SE_OLY_RageSet.WarnOnce("ending Spartan Rage", e);
        }
        Save(p, force: true);
    }
}
