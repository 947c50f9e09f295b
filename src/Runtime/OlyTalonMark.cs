using System;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // <summary>The bow's rune mark: a status effect that a fully drawn shot from the local player
    // puts on its target. Two kinds are registered with Jotunn: the plain one and the ring one for
    // quality 4 and up.</summary>
    internal static class TalonMark
    {
        public const string Name = "SE_OLY_TalonMark";
        public const string Name4 = "SE_OLY_TalonMark4";

        public static readonly int MarkHash = StringExtensionMethods.GetStableHashCode(Name);
        public static readonly int MarkHash4 = StringExtensionMethods.GetStableHashCode(Name4);

        // <summary>On the marked character's ZDO: when the mark ends (in ticks of the network time)
        // and whether it is the ring kind, so every peer can see it.</summary>
        internal static readonly int ZdoUntil = StringExtensionMethods.GetStableHashCode("oly_talon_mark");
        internal static readonly int ZdoRing = StringExtensionMethods.GetStableHashCode("oly_talon_mq");

        private static bool s_registered;

        internal static void Register()
        {
            if (s_registered)
            {
                return;
            }
            s_registered = true;
            Add(Name, false);
            Add(Name4, true);
        }

        private static void Add(string name, bool ring)
        {
            var se = ScriptableObject.CreateInstance<SE_OLY_TalonMark>();
            se.name = name;
            se.m_name = "$se_oly_talonmark";
            se.m_icon = null;
            se.m_ttl = 10f;
            se.m_ring = ring;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, fixReference: false));
        }

        // ------------------------------------------------------------------ arming

        private static bool s_bound;
        private static bool s_ok;
        private static AccessTools.FieldRef<Attack, float> s_drawPct;
        private static AccessTools.FieldRef<Character, ZNetView> s_nview;

        private static bool Bind()
        {
            if (s_bound)
            {
                return s_ok;
            }
            s_bound = true;
            try
            {
                s_drawPct = AccessTools.FieldRefAccess<Attack, float>("m_attackDrawPercentage");
                s_nview = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
                s_ok = true;
            }
            catch (Exception e)
            {
                // The mark stays off, the bow does not.
                Jotunn.Logger.LogWarning($"Talon Bow: the Rune mark is off (a game member is missing: {e.Message})");
            }
            return s_ok;
        }

        // <summary>The character's own network view.</summary>
        internal static ZNetView NView(Character c)
        {
            if (c == null || !Bind())
            {
                return null;
            }
            return s_nview(c);
        }

        // Marked while the end time on its ZDO lies ahead.
        internal static bool IsMarked(Character c)
        {
            if (c == null || c.IsDead() || ZNet.instance == null)
            {
                return false;
            }
            ZNetView nview = NView(c);
            if (nview == null || !nview.IsValid())
            {
                return false;
            }
            long until = nview.GetZDO().GetLong(ZdoUntil, 0L);
            return until > 0L && until > ZNet.instance.GetTime().Ticks;
        }

        // Whether the mark is the ring kind.
        internal static bool HasRing(Character c)
        {
            ZNetView nview = NView(c);
            return nview != null && nview.IsValid() && nview.GetZDO().GetInt(ZdoRing, 0) != 0;
        }

        /// <summary>Fully drawn shots from the local player's bow carry the mark.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class SetupPatch
        {
            private static bool s_warned;

            private static void Prefix(Character owner, HitData hitData, ItemDrop.ItemData item,
                ItemDrop.ItemData ammo)
            {
                // Only arrows from this bow, and only hits that carry no status effect yet.
                if (ammo == null || hitData == null || hitData.m_statusEffectHash != 0 ||
                    !TalonBow.IsOursFast(item))
                {
                    return;
                }
                try
                {
                    if (TalonBow.PassiveMark == null || !TalonBow.PassiveMark.Value)
                    {
                        return;
                    }
                    if (TalonBow.RuneMark == null || !TalonBow.RuneMark.At(item))
                    {
                        return;
                    }
                    Player p = owner as Player;
                    if (p == null || p != Player.m_localPlayer || !Bind())
                    {
                        return; // another player's shot is another machine's to mark
                    }
                    Attack a = AttackStarter.Current(p);
                    if (a == null || !a.m_bowDraw || a.GetWeapon() != item ||
                        s_drawPct(a) < 0.999f)
                    {
                        return; // not fully drawn
                    }
                    hitData.m_statusEffectHash = item.m_quality >= 4
                        ? MarkHash4
                        : MarkHash;
                    if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    {
                        Jotunn.Logger.LogInfo("Talon Bow: a marking arrow");
                    }
                }
                catch (Exception e)
                {
                    // One shot unmarked, then quiet.
                    if (s_warned)
                    {
                        return;
                    }
                    s_warned = true;
                    Jotunn.Logger.LogWarning($"Talon Bow: Rune mark failed: {e.Message}");
                }
            }
        }

    }

    /// <summary>The mark itself: extra damage from players while it lasts, and its end time and
    /// kind written to the marked character's ZDO.</summary>
    public class SE_OLY_TalonMark : StatusEffect
    {
        /// <summary>true: the ring kind, which replaces the plain mark.</summary>
        public bool m_ring;

        // The mark's duration from the config, at least a second.
        private static float Seconds =>
            TalonBow.MarkSeconds == null ? 12f : Mathf.Max(1f, TalonBow.MarkSeconds.Value);

        /// <summary>Never on players. The ring kind always applies; the plain kind only refreshes a
        /// ring mark already there instead of being added.</summary>
        public override bool CanAdd(Character character)
        {
            if (character == null || character.IsPlayer() || !base.CanAdd(character))
            {
                return false;
            }
            if (m_ring)
            {
                return true;
            }
            StatusEffect held = character.GetSEMan()?.GetStatusEffect(TalonMark.MarkHash4);
            if (held == null)
            {
                return true;
            }
            held.ResetTime();
            return false;
        }

        public override void Setup(Character character)
        {
            if (m_ring && character != null)
            {
                // The ring kind takes the plain mark's place.
                character.GetSEMan()?.RemoveStatusEffect(TalonMark.MarkHash, true);
            }
            m_ttl = Seconds;
            base.Setup(character);
            Write();
        }

        public override void ResetTime()
        {
            base.ResetTime();
            m_ttl = Seconds;
            Write();
        }

        public override void OnDamaged(HitData hit, Character attacker)
        {
            base.OnDamaged(hit, attacker);
            if (hit == null || hit.m_hitType != HitData.HitType.PlayerHit)
            {
                return;
            }
            // MarkBonus percent more on hits from players.
            float bonus = TalonBow.MarkBonus != null ? TalonBow.MarkBonus.Value : 15f;
            if (bonus > 0f)
            {
                hit.ApplyModifier(1f + bonus / 100f);
            }
        }

        /// <summary>The mark ends: its record on the ZDO goes with it.</summary>
        public override void Stop()
        {
            Clear();
            if (m_character)
            {
                base.Stop();
            }
        }

        // ------------------------------------------------------------------ the record

        // Only the owner of the character's ZDO writes to it.
        private ZDO OwnedZdo()
        {
            if (!m_character)
            {
                return null;
            }
            ZNetView nview = TalonMark.NView(m_character);
            return nview != null && nview.IsValid() && nview.IsOwner() ? nview.GetZDO() : null;
        }

        // The end time in ticks of the network time, and whether this is the ring kind.
        private void Write()
        {
            try
            {
                ZDO zdo = OwnedZdo();
                if (zdo == null || ZNet.instance == null)
                {
                    return;
                }
                float left = Mathf.Max(0f, m_ttl - m_time);
                zdo.Set(TalonMark.ZdoUntil, ZNet.instance.GetTime().Ticks + (long)(left * (float)TimeSpan.TicksPerSecond));
                zdo.Set(TalonMark.ZdoRing, m_ring ? 1 : 0);
            }
            catch (Exception)
            {
                // The record is skipped this once.
            }
        }

        private void Clear()
        {
            try
            {
                ZDO zdo = OwnedZdo();
                if (zdo == null)
                {
                    return;
                }
                zdo.Set(TalonMark.ZdoUntil, 0L);
                zdo.Set(TalonMark.ZdoRing, 0);
            }
            catch (Exception)
            {
                // The record is skipped this once.
            }
        }
    }
}
