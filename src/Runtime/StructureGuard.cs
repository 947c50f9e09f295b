using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Keeps the registered weapons from damaging structures. Config chooses what they spare,
    /// and two switches decide whether the thrown Leviathan Axe and the Talon Bow's arrows spare them too.
    /// </summary>
    internal static class StructureGuard
    {
        /// <summary>What Mjolnir, Divine Reckoning, the thrown Leviathan Axe and the Talon Bow are forbidden to hurt.</summary>
        public enum Mode
        {
            PlayerBuilt,    // what a player built or planted, plus the Vagon and the Ship
            AllStructures   // also the world's own: ruins, Fuling walls, Dvergr buildings and crates
        }

        /// <summary>The config section.</summary>
        public const string Section = "Safety";
        internal static ConfigEntry<Mode> Spare;
        internal static ConfigEntry<bool> HitFeedback;
        internal static ConfigEntry<bool> LeviathanThrowSpares;
        internal static ConfigEntry<bool> TalonSpares;

        /// <summary>
        /// The attack whose trigger is being processed, while it was triggered by one of our weapons.
        /// </summary>
        private static Attack s_current;
        private static Attack s_feedbackAttack;

        /// <summary>
        /// Every registered melee weapon's identifier.
        /// </summary>
        private static readonly List<Func<ItemDrop.ItemData, bool>> s_melee = new List<Func<ItemDrop.ItemData, bool>>();

        /// <summary>
        /// A thrown or shot weapon whose ranged hits spare structures while its switch is on.
        /// </summary>
        private sealed class Thrown
        {
            public Func<ItemDrop.ItemData, bool> IsOurs;
            public Func<bool> Enabled;
        }
        private static readonly List<Thrown> s_thrown = new List<Thrown>();

        /// <summary>Binds the config entries and registers the guarded weapons.</summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Spare = Cfg.Synced(cfg, Section, "Spare structures", Mode.PlayerBuilt,
                "What Mjolnir (swings, Shockwave and throw), Divine Reckoning, the thrown Leviathan" +
                " Axe and the Talon Bow's arrows never damage. PlayerBuilt: everything a player built" +
                " or planted, and every cart and ship. AllStructures: also the world's own structures" +
                " (ruins, Fuling walls, Dvergr buildings and crates).");
            HitFeedback = Cfg.Local(cfg, Section, "Structure hit feedback", true,
                "A spared building answers a Mjolnir swing with one hit sound and spark," +
                " so you can tell why nothing happened.");
            LeviathanThrowSpares = Cfg.Synced(cfg, Section, "Leviathan throw spares structures", true,
                "The thrown and returning Leviathan Axe leaves the buildings, carts and ships above" +
                " unharmed (it still sticks in them). Off: a thrown axe damages them like any weapon.");
            TalonSpares = Cfg.Synced(cfg, Section, "Talon Bow arrows spare structures", true,
                "Arrows shot with the Talon Bow (your own arrows and its conjured ones) leave" +
                " the buildings, carts and ships above unharmed while the bow is in your hands." +
                " Off: they damage them like any arrow.");

            RegisterThrown(OlympianArsenal.Weapons.LeviathanAxe.IsOurs,
                () => LeviathanThrowSpares == null || LeviathanThrowSpares.Value); // thrown-only weapon
            RegisterThrown(OlympianArsenal.Weapons.Mjolnir.IsOurs, () => true);
            RegisterMelee(OlympianArsenal.Weapons.Mjolnir.IsOurs);
        }

        public static void RegisterMelee(Func<ItemDrop.ItemData, bool> isOurs)
        {
            if (isOurs != null && !s_melee.Contains(isOurs))
            {
                s_melee.Add(isOurs);
            }
        }

        public static void RegisterThrown(Func<ItemDrop.ItemData, bool> isOurs, Func<bool> enabled)
        {
            if (isOurs == null)
            {
                return;
            }
            s_thrown.RemoveAll(t => t.IsOurs.Equals(isOurs));
            s_thrown.Add(new Thrown() {
                IsOurs = isOurs,
                Enabled = enabled ?? (() => true)
            });
        }

        /// <summary>True when the item is one of our melee weapons.</summary>
        internal static bool IsMelee(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }
            foreach (Func<ItemDrop.ItemData, bool> m in s_melee)
            {
                if (m(item))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary> Returns true if the item is one of the registered thrown weapons and its switch is on </summary>
        internal static bool IsGuardedThrow(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }
            foreach (Thrown t in s_thrown)
            {
                if (t.IsOurs(item))
                {
                    return t.Enabled();
                }
            }
            return false;
        }

        /// <summary>
        /// Carts, ships and anything a player placed are always protected;
        /// with <see cref="Mode.AllStructures"/> every other building too.
        /// </summary>
        public static bool IsProtected(GameObject go)
        {
            if (!go)
            {
                return false;
            }
            if (go.GetComponentInParent<Vagon>() || go.GetComponentInParent<Ship>())
            {
                return true;
            }
            Piece piece = go.GetComponentInParent<Piece>();
            if (piece && piece.IsPlacedByPlayer())
            {
                return true;
            }
            return (int)(Spare?.Value ?? Mode.PlayerBuilt) == (int)Mode.AllStructures
                   && go.GetComponentInParent<WearNTear>();
        }

        /// <summary>
        /// True while the trigger of an attack by one of our weapons is being processed.
        /// </summary>
        internal static bool InScope => s_current != null;

        /// <summary>Does this trigger need melee protection at all?</summary>
        private static bool OpensScope(Attack a)
        {
            if (s_melee.Count == 0 && a.m_attackType != Attack.AttackType.Area)
            {
                return false; // nobody is checking melee attacks anyway
            }
            ItemDrop.ItemData weaponToCheck = a.GetWeapon();
            return IsMelee(weaponToCheck) || a.m_attackType == Attack.AttackType.Area && AreaAttackOverride.IsRegistered(weaponToCheck);
        }

        /// <summary> Tells if the hit caused by a thrown weapon needs to be spared or not </summary>
        private static bool IsGuardedThrownHit(HitData hit)
        {
            if (!hit.m_ranged || s_thrown.Count == 0)
            {
                return false; // nothing here to check if interacted
            }
            Player player = Player.m_localPlayer;
            if (!player || hit.m_attacker != player.GetZDOID())
            {
                return false; // not you? Not your concern.
            }
            return IsGuardedThrow(OlympianArsenal.Runtime.ThrowAcc.RightItem(player))
                   || IsGuardedThrow(player.GetCurrentWeapon());
        }

        /// <summary>The single decision every Damage prefix below asks.</summary>
        private static bool Blocks(Component target, HitData hit)
        {
            if (hit == null || !target || (s_current == null && !IsGuardedThrownHit(hit)))
            {
                return false;
            }
            return IsProtected(target.gameObject);
        }

        /// <summary>
        /// One answer per attack: the weapon's hit effect at the point where the spared structure was struck.
        /// </summary>
        private static void Feedback(Attack a, ItemDrop.ItemData w, Vector3 point)
        {
            if (a == s_feedbackAttack || (HitFeedback != null && !HitFeedback.Value))
            {
                return;
            }
            s_feedbackAttack = a;
            Player p = Player.m_localPlayer;
            w.m_shared.m_hitEffect?.Create(point, Quaternion.identity, null, 1f, -1,
                                           p ? p.GetZDOID() : ZDOID.None);
        }

        // ---- the patches --------------------------------------------------------------------

        /// <summary>
        /// Skips a melee hit point of one of our weapons on a protected structure.
        /// </summary>
        [HarmonyPatch]
        private static class AddHitPointPatch
        {
            private static MethodBase s_target;
            private static bool s_checked;

            /// <summary>
            /// Attack.AddHitPoint is matched by name and shape,
            /// so patch it only where that method exists as it did when this was written.
            /// </summary>
            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_checked)
                {
                    return s_target != null;
                }
                s_checked = true;
                MethodInfo m = AccessTools.Method(typeof(Attack), "AddHitPoint");
                ParameterInfo[] q = m?.GetParameters();
                if (q != null && q.Length == 6 && q[1].Name == "go" && q[1].ParameterType == typeof(GameObject)
                    && q[3].Name == "point" && q[3].ParameterType == typeof(Vector3))
                {
                    s_target = m;
                }
                else
                {
                    Jotunn.Logger.LogWarning("Attack.AddHitPoint not found or changed (game update?): "
                        + "Mjolnir swings at spared buildings still do no damage, but cost durability");
                }
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() => AddHitPointPatch.s_target;

            [HarmonyPrefix]
            private static bool Prefix(Attack __instance, GameObject go, Vector3 point)
            {
                if (s_melee.Count == 0 || !go)
                {
                    return true;
                }
                ItemDrop.ItemData w = __instance.GetWeapon();
                if (!IsMelee(w) || !IsProtected(go))
                {
                    return true;
                }
                Feedback(__instance, w, point);
                return false;
            }
        }

        /// <summary> An attack opens the guard scope if one of our melee weapons triggered it. </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class ScopePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Attack __instance)
            {
                if (s_current == null && OpensScope(__instance))
                {
                    s_current = __instance;
                }
            }

            // ends the scope for sure, even on an exception inside the attack
            [HarmonyFinalizer]
            private static void Finalizer(Attack __instance)
            {
                if (s_current == __instance)
                {
                    s_current = null;
                }
            }
        }

        /// <summary> Wood and stone buildings take durability damage through <c>WearNTear.Damage</c> </summary>
        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class WearNTearPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(WearNTear __instance, HitData hit) => !Blocks(__instance, hit);
        }

        /// <summary>
        /// Destructible objects take damage through <c>Destructible.Damage</c>.
        /// </summary>
        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class DestructiblePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Destructible __instance, HitData hit) => !Blocks(__instance, hit);
        }
    }
}
