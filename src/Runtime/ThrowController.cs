using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using System;
using UnityEngine;

namespace OlympianArsenal.Runtime
{

internal static class ThrowController
{
    const float QueueSeconds = 0.4f;   // how long a throw key press waits to be answered
    const float MaxPullPause = 15f;    // a pull holds off the auto recall for at most this long

    static Player s_player;
    static ItemDrop.ItemData s_item;
    static ThrownWeapon s_proj;
    static ThrowDef s_def;
    static float s_throwTime;
    static float s_lastCatch = -999f;
    static float s_catchLockUntil;
    static ThrowDef s_lockDef;            // whose lock it is
    static float s_pausedSince = -1f;     // when a pull's protection began this time

    // the throw the player asked for, while their real weapon is still on its way back
    static ThrowDef s_queuedDef;
    static ItemDrop.ItemData s_queuedItem;
    static float s_queuedUntil;

    public static bool IsAway(Humanoid h, ItemDrop.ItemData item)
        => s_item != null && h == s_player && item == s_item;
    public static bool IsAwayFor(Humanoid h) => s_item != null && h == s_player;
    public static ThrowDef AwayDef => s_item == null ? null : s_def;
    public static ThrownWeapon AwayProjectile => s_item == null || !s_proj ? null : s_proj;
    /// <summary>The drawn weapon throws on its own throw key, which the pad's throw button stands for.</summary>
    public static bool PadThrowDrawn(Player p)
    {
        var cur = p ? p.GetCurrentWeapon() : null;
        return cur != null && ThrowRegistry.TryGet(cur, out ThrowDef d) && d.ThrowButton != null;
    }

    // True for a moment after a catch, until the throw key is let go.
    public static bool CatchLocked => s_catchLockUntil > 0f;
    /// <summary>Seconds since the throw last touched a hand — large when it never has.</summary>
    public static float SinceCatch => Time.time - s_lastCatch;

    // === transitions ===

    /// <summary>A throw just left a player's hand.</summary>
    public static void OnThrown(Player p, ItemDrop.ItemData item, ThrownWeapon proj)
    {
        if (s_item != null) ForceReturn(true);   // only one throw away at a time
        s_player = p; s_item = item; s_proj = proj;
        s_def = proj ? proj.Def : null;
        s_throwTime = Time.time;
        s_pausedSince = -1f;
        ClearQueue();   // a throw ends whatever was waiting to throw again
        p.GetVisEquipment()?.SetRightItemVisual(0, 0);   // no clone in the fist
    }

    public static void BeginRecall()
    {
        // An active pull is interrupted first, THEN the recall starts.
        if (s_proj) { s_proj.InterruptPull(); if (s_proj) s_proj.BeginRecall(); }
        if (!s_proj && s_item != null) ForceReturn(true);   // nothing left out there to recall
    }

    /// <summary>The projectile entered a hand — delivery is the carry's business.</summary>
    public static void Catch(ThrownWeapon proj)
    {
        if (proj != s_proj) return;
        var p = s_player; var item = s_item; var def = s_def;
        s_proj = null;
        Clear(true);
        if (ZNetScene.instance && proj) ZNetScene.instance.Destroy(proj.gameObject);
        s_catchLockUntil = Time.time + 0.35f; s_lockDef = def;
        s_lastCatch = Time.time;
        var vis = p ? p.GetVisEquipment() : null;
        if (vis)
        {
            vis.SetWeaponTrails(false);
            var snd = Effects.SelfCleaning("sfx_fist_metal_blocked");
            if (snd && vis.m_rightHand)
                UnityEngine.Object.Instantiate(snd, vis.m_rightHand.position, Quaternion.identity);
        }
        if (def != null && def.OnCatch != null && p && item != null)
        { try { def.OnCatch(p, item); } catch (Exception e) { def.Failed("OnCatch", e); } }
    }

    public static void OnProjectileGone(ThrownWeapon proj)
    {
        if (proj != s_proj) return;
        var p2 = s_player; var def2 = s_def;
        s_proj = null; Clear(true);
        ForcedHook(def2, p2);
    }

    public static void ForceReturn(bool restoreVisual)
    {
        var proj = s_proj; var p = s_player; var def = s_def;
        bool had = s_item != null;
        s_proj = null; Clear(restoreVisual);
        if (proj && ZNetScene.instance
            && proj.GetComponent<ZNetView>() is ZNetView zv && zv.IsValid() && zv.IsOwner())
            ZNetScene.instance.Destroy(proj.gameObject);
        if (had) ForcedHook(def, p);
    }

    static void ForcedHook(ThrowDef def, Player p)
    {
        if (def == null || def.OnForceReturn == null) return;
        try { def.OnForceReturn(p); } catch (Exception e) { def.Failed("OnForceReturn", e); }
    }

    static void Clear(bool restoreVisual)
    {
        var p = s_player; var item = s_item;
        s_player = null; s_item = null; s_def = null;
        s_pausedSince = -1f;
        if (restoreVisual && p && item != null && ThrowAcc.RightItem(p) == item)
            if (p.GetVisEquipment() is { } vis)
                vis.SetRightItemVisual(ThrowAcc.VisRightHash(vis), ThrowAcc.VisRightQuality(vis));
    }

    /// <summary>A visual refresh fired mid-throw is handed the fake model straight back.</summary>
    public static void Reapply(Humanoid h, VisEquipment vis)
    {
        if (s_item != null && h == s_player && ThrowAcc.RightItem(h) == s_item)
            vis.SetRightItemVisual(0, 0);
    }

    // === tick ===

    public static void Tick()
    {
        if (s_catchLockUntil > 0f && Time.time >= s_catchLockUntil && !ThrowHeld(s_lockDef))
        {
            s_catchLockUntil = 0f; s_lockDef = null;
        }
        if (s_item == null) { LatchThrowKey(); return; }   // nothing away — the press becomes a request to start one
        try
        {
            var p = s_player;
            if (!p || p != Player.m_localPlayer || p.IsDead() || p.IsTeleporting()
                || !p.GetInventory().ContainsItem(s_item) || !p.IsItemEquiped(s_item) || !s_proj)
            { ForceReturn(true); return; }

            var def = s_def;
            float t = Time.time - s_throwTime;
            var phase = s_proj.Phase;
            bool pulling = s_proj.Pulling;
            // the def's own time and range, the defaults when the def does not say
            float range = def != null && def.AutoRecallDistance != null ? def.AutoRecallDistance() : 80f;
            float secs = def != null && def.AutoRecallSeconds != null ? def.AutoRecallSeconds() : 60f;
            float flightCap = def != null ? def.FlightCap : 6f;

            // a long flight, a long time away or a distant weapon recalls it, unless a pull holds it
            if (!PauseHolds(pulling || s_proj.HoldsAutoRecall))
            {
                bool timedUp = (phase == ThrowPhase.Flying || phase == ThrowPhase.Falling) && t > flightCap;
                if (timedUp || t > secs
                    || (s_proj.transform.position - p.transform.position).sqrMagnitude > range * range)
                    BeginRecall();
            }
            if (s_item != null && (Controls.Pressed(Controls.RecallButton) || PadCombos.RecallHeld())) BeginRecall();
            if (s_item != null && def != null && def.ThrowIsSecondary && t > 0.25f && Controls.CanTakeInput(p)
             && (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack")))
                BeginRecall();   // the secondary grip is how it leaves, so it is how it comes back

            // the throw key while the weapon is out is handed to the weapon
            if (s_item != null && p && s_proj
                && def?.ThrowButton != null && t > 0.25f && (Controls.Pressed(def.ThrowButton) || PadCombos.ThrowTapped()) && !s_proj.Pulling)
                ThrowKeyWhileAway(p, def);
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning((s_def?.Name ?? "thrown weapon") + ": returning it after an error: " + e.Message);
            ForceReturn(true);
        }
    }

    /// <summary>True while a pull must keep the protection: the pause has
    /// not lasted MaxPullPause, which the clock starts on and clears when nothing holds.</summary>
    static bool PauseHolds(bool paused)
    {
        if (!paused) { s_pausedSince = -1f; return false; }
        if (s_pausedSince < 0f) s_pausedSince = Time.time;
        return Time.time - s_pausedSince < MaxPullPause;
    }

    /// <summary>
    /// A throw key pressed while the weapon is already out: handed to the weapon, and a
    /// weapon that has nothing to say falls back to the old answer — a recall.
    /// </summary>
    static void ThrowKeyWhileAway(Player p, ThrowDef def)
    {
        bool taken = false;
        if (def.OnThrowKeyWhileAway != null)
            try { taken = def.OnThrowKeyWhileAway(p, s_item, s_proj); }
            catch (Exception e) { def.Failed("OnThrowKeyWhileAway", e); }
        if (!taken && s_item != null) BeginRecall();
    }

    // === the press that arrives one frame early ===

    /// <summary>Which throw key has been pressed, seen early enough to still be answered.</summary>
    static void LatchThrowKey()
    {
        var p = Player.m_localPlayer;
        if (!p) return;
        for (int i = 0; i < ThrowRegistry.Count; i++)
        {
            var d = ThrowRegistry.At(i);
            if (d.ThrowButton == null || !ZInput.GetButtonDown(d.ThrowButton.Name) && !PadCombos.ThrowTapped()) continue;
            var cur = p.GetCurrentWeapon();
            if (cur == null || !d.IsOurs(cur) || !Controls.CanTakeInput(p)) continue;
            s_queuedDef = d; s_queuedItem = cur; s_queuedUntil = Time.time + QueueSeconds;
            return;   // one request at a time
        }
    }

    static void ClearQueue() { s_queuedDef = null; s_queuedItem = null; }

    /// <summary>The queued throw, started once nothing holds it back; a request that has waited
    /// too long, or whose weapon is no longer in hand, is dropped.</summary>
    public static void FixedTick()
    {
        if (s_queuedDef == null) return;
        var def = s_queuedDef; var item = s_queuedItem;
        try
        {
            var p = Player.m_localPlayer;
            if (Time.time > s_queuedUntil || s_item != null || !p || item == null
                || p.GetCurrentWeapon() != item || !Controls.CanTakeInput(p))
            { ClearQueue(); return; }
            if (CatchLocked) return;
            if (def.ThrowCooldown != null && SinceCatch < def.ThrowCooldown()) return;

            var atk = def.ThrowAttack ?? (def.ThrowIsSecondary ? item.m_shared.m_secondaryAttack : null);
            if (!Throws(atk)) { ClearQueue(); return; }

            if (AttackStarter.TryStart(p, item, atk, out _, def.FromWater)) ClearQueue();
        }
        catch (Exception e) { ClearQueue(); def.Failed("throw key", e); }
    }

    static bool Throws(Attack a) => a != null
        && (a.m_attackType == Attack.AttackType.Projectile || a.m_attackType == Attack.AttackType.TriggerProjectile)
        && a.m_attackProjectile && a.m_attackProjectile.GetComponent<ThrownWeapon>();

    static bool ThrowHeld(ThrowDef def) =>
        (def == null || def.ThrowIsSecondary) && (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"))
        || def?.ThrowButton != null && ZInput.GetButton(def.ThrowButton.Name);
}
}
