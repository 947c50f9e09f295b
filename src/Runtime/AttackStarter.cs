using System;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Starts an attack as if the current one ended - Humanoid.StartAttack's
    /// own bookkeeping wrapped around Attack.Start.
    /// </summary>
    internal static class AttackStarter
    {
        static AccessTools.FieldRef<Humanoid, Attack> s_current;
        static AccessTools.FieldRef<Humanoid, Attack> s_previous;
        static AccessTools.FieldRef<Humanoid, bool> s_isSecondary;
        static AccessTools.FieldRef<Humanoid, float> s_combatTimer;
        static AccessTools.FieldRef<Character, Rigidbody> s_body;
        static AccessTools.FieldRef<Character, CharacterAnimEvent> s_animEvent;
        static Action<Humanoid> s_clearQueue;
        static Action<Humanoid> s_groundCheck;
        static bool s_bound;
        static bool s_ok;

        /// <summary>
        /// Starts a copy of <paramref name="template"/> with the player's current weapon.
        /// </summary>
        public static bool TryStart(Player p, ItemDrop.ItemData weapon, Attack template)
        {
            return TryStart(p, weapon, template, out _);
        }

        /// <summary>
        /// Same as TryStart, but hands back the clone that was actually started.
        /// </summary>
        public static bool TryStart(Player p, ItemDrop.ItemData weapon, Attack template, out Attack started)
        {
            return TryStart(p, weapon, template, out started, false);
        }

        /// <summary>
        /// <see cref="TryStart(Player,ItemDrop.ItemData,Attack)"/>, where <paramref name="inWater"/>
        /// lets a swimming player start the attack, which would otherwise be refused.
        /// </summary>
        public static bool TryStart(Player p, ItemDrop.ItemData weapon, Attack template, out Attack started, bool inWater)
        {
            started = null;
            if (!p || weapon == null || template == null || !Bind())
                return false;

            // The guards Humanoid.StartAttack checks before doing its own work.
            string block =
                p.IsDead() ? "dead" :
                p.InAttack() ? "inAttack" :
                p.InDodge() ? "dodging" :
                !p.CanMove() ? "cantMove" :
                p.IsKnockedBack() ? "knockedBack" :
                p.IsStaggering() ? "staggering" :
                p.InMinorAction() ? "minorAction" :
                p.IsAttached() ? "attached" :
                p.InEmote() ? "emoting" :
                p.GetDoodadController() != null ? "doodad" :
                p.InPlaceMode() ? "placing" :
                p.IsSwimming() && !inWater ? "swimming" :
                null;
            if (block != null)
                return false;

            // Only the weapon in hand is started.
            if (p.GetCurrentWeapon() != weapon)
                return false;

            // What StartAttack does before the swing: an attack cut short is
            // stopped, and its clip handed back as the "previous" one - the
            // one the next attack chains off.
            Attack cur = s_current.Invoke(p);
            if (cur != null)
            {
                cur.Stop();
                s_previous.Invoke(p) = cur;
                s_current.Invoke(p) = null;
            }

            // Clone first, so TalonAmmo sees the exact attack that will start.
            Attack atk = template.Clone();
            bool borrowed = TalonAmmo.Enter(weapon, atk);
            try
            {
                if (!atk.Start(p, s_body.Invoke(p), p.GetZAnim(), s_animEvent.Invoke(p),
                        p.GetVisEquipment(), weapon, s_previous.Invoke(p),
                        p.GetTimeSinceLastAttack(), p.GetAttackDrawPercentage()))
                    return false;
            }
            finally
            {
                if (borrowed)
                    TalonAmmo.Exit();
            }

            // StartAttack's own tail: the action queue is cleared and the
            // ground check armed.
            s_clearQueue.Invoke(p);
            s_groundCheck.Invoke(p);

            s_current.Invoke(p) = atk;
            s_isSecondary.Invoke(p) = false;
            s_combatTimer.Invoke(p) = 0f;
            started = atk;
            return true;
        }

        internal static Attack Current(Humanoid h)
        {
            if (!h || !Bind())
                return null;
            return s_current.Invoke(h);
        }

        static bool Bind()
        {
            if (s_bound)
                return s_ok;
            s_bound = true;
            try
            {
                s_current = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
                s_previous = AccessTools.FieldRefAccess<Humanoid, Attack>("m_previousAttack");
                s_isSecondary = AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");
                s_combatTimer = AccessTools.FieldRefAccess<Humanoid, float>("m_lastCombatTimer");
                s_body = AccessTools.FieldRefAccess<Character, Rigidbody>("m_body");
                s_animEvent = AccessTools.FieldRefAccess<Character, CharacterAnimEvent>("m_animEvent");
                s_clearQueue = AccessTools.MethodDelegate<Action<Humanoid>>(
                    AccessTools.Method(typeof(Humanoid), "ClearActionQueue"));
                s_groundCheck = AccessTools.MethodDelegate<Action<Humanoid>>(
                    AccessTools.Method(typeof(Humanoid), "StartAttackGroundCheck"));
                s_ok = true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Separate throw keys are off: a game member is missing (" + e.Message + ")");
            }
            return s_ok;
        }
    }
}
