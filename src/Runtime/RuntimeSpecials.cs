using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Special attacks driven by the weapon's own keys (slots 1 and 2 of SpecialKeys, slot 3 the secondary attack).
    /// One press queues the attack; once it starts, its hit frame (a postfix on Attack.DoNonAttack) pays the
    /// stamina, starts the cooldown and runs the special's effects.
    /// </summary>
    internal static class SpecialController
    {
        private const float QueueSeconds = 0.4f;
        private const float RunTimeout = 6f;
        /// <summary>The weapon's own secondary attack key. The others come in SpecialKeys.</summary>
        public const int SecondarySlot = 3;

        private sealed class Running
        {
            public SpecialDef Def;
            public Attack Attack;
            public Player Player;
            public ItemDrop.ItemData Item;
            public float Cost;
            public float Since;
        }

        private static readonly List<SpecialDef> s_defs = new List<SpecialDef>();

        // queue: a press waits until the player is free to start the attack
        private static SpecialDef s_queued;
        private static ItemDrop.ItemData s_queuedItem;
        private static float s_queuedUntil;
        private static Running s_running;

        // cooldown per special, by Time.time
        private static readonly Dictionary<string, float> s_readyAt = new Dictionary<string, float>();
        private static readonly Dictionary<string, float> s_total = new Dictionary<string, float>();

        private static bool s_toldOff;          // said the specials-off line to the player
        private static bool s_toldSecondaryLocked;
        private static readonly HashSet<string> s_failed = new HashSet<string>();

        // the private reflection bits
        private static AccessTools.FieldRef<Humanoid, Attack> s_curAttack;
        private static bool s_curAttackBound;
        private static AccessTools.FieldRef<Attack, Humanoid> s_atkCharacter;
        private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_atkWeapon;
        private static Func<Attack, float> s_getAttackStamina;
        private static bool s_staminaBound;
        private static bool s_staminaOk;

        // The cooldown status icons, one per special.
        private static readonly Dictionary<string, StatusEffect> s_cooldownSEs = new Dictionary<string, StatusEffect>();

        /// <summary>
        /// Called once per special at weapon setup. Creates its cooldown status effect.
        /// </summary>
        public static void Register(SpecialDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id) || def.IsOurs == null || def.Unlock == null || def.Template == null
                || (def.Slot != 1 && def.Slot != 2 && def.Slot != 3))
            {
                Jotunn.Logger.LogError("special attack " + (def?.Id ?? "?") + " is incomplete; not registered");
                return;
            }
            if (def.Throws)
            {
                var shape = def.Template;
                if ((shape.m_attackType != Attack.AttackType.Projectile && shape.m_attackType != Attack.AttackType.TriggerProjectile)
                    || shape.m_attackProjectile == null || shape.m_attackProjectile.GetComponent<ThrownWeapon>() == null)
                {
                    Jotunn.Logger.LogError("special attack " + def.Id + ": its template must throw one of our thrown weapons");
                    return;
                }
            }
            else if (def.Template.m_attackType != Attack.AttackType.None)
            {
                Jotunn.Logger.LogError("special attack " + def.Id + ": its template must be a no-damage attack (AttackType.None)");
                return;
            }
            s_defs.RemoveAll(d => d.Id == def.Id);
            def.CooldownSE = MakeCooldownSE(def);
            s_defs.Add(def);
        }

        // One cooldown status effect per special; ResetTime()/m_ttl drive the countdown.
        private static StatusEffect MakeCooldownSE(SpecialDef def)
        {
            var key = "SE_OLY_Cooldown_" + def.Id;
            if (s_cooldownSEs.TryGetValue(key, out var onNow) && onNow)
            {
                return onNow;
            }
            StatusEffect se = ScriptableObject.CreateInstance<StatusEffect>();
            se.name = key;
            se.m_name = def.NameToken;
            se.m_icon = def.Icon;
            se.m_cooldownIcon = true;
            se.m_ttl = def.Cooldown != null ? Mathf.Max(1f, def.Cooldown()) : 10f;
            se.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            s_cooldownSEs[key] = se;
            return se;
        }

        public static SpecialDef Find(ItemDrop.ItemData w, int slot)
        {
            if (w?.m_shared == null) return null;

            foreach (var d in s_defs)
            {
                if (d.Slot == slot && d.IsOurs(w))
                {
                    return d;
                }
            }
            return null;
        }

        /// <summary>Would a press of this slot start the drawn weapon's special now: on, unlocked, ready and not refused.</summary>
        public static bool WouldStart(Player p, int slot)
        {
            var w = p ? p.GetCurrentWeapon() : null;
            var d = Find(w, slot);
            return d != null && d.Unlock.On.Value && d.Unlock.At(w) && CooldownLeft(d) <= 0f
                && (d.Throws || HookInstalled) && d.CanStart?.Invoke(p, w) == null;
        }

        public static float CooldownLeft(SpecialDef d)
        {
            return d != null && s_readyAt.TryGetValue(d.Id, out var t) ? Mathf.Max(0f, t - Time.time) : 0f;
        }

        /// <summary>The cooldown length the icon's fill runs against.</summary>
        public static float CooldownTotal(SpecialDef d)
        {
            return d != null && s_total.TryGetValue(d.Id, out var t) ? t : 0f;
        }

        /// <summary>
        /// Each special's cooldown icon. show=false removes them; show=true brings back those still recharging.
        /// </summary>
        public static void StatusIcons(Player p, bool show)
        {
            if (!p) return;
            foreach (var def in s_defs)
            {
                if (!def.CooldownSE)
                {
                    continue;
                }
                try
                {
                    float left = CooldownLeft(def);
                    if (!show)
                    {
                        p.GetSEMan().RemoveStatusEffect(def.CooldownSE.NameHash(), true);
                    }
                    else if (left > 0f)
                    {
                        ShowCooldown(p, def, left);
                    }
                }
                catch (Exception e)
                {
                    Warn(def.Id + " cooldown icon", e);
                }
            }
        }

        /// <summary>Per frame: follow the running special and read the keys.</summary>
        public static void Tick()
        {
            if (s_running != null)
            {
                var r = s_running;
                // The attack ended without a hit frame: fire it at the attack's end if the special asks for it.
                if (r.Def.HitAtEndIfMissed && r.Attack != null && r.Attack.IsDone()
                    && r.Player && !r.Player.IsDead() && !r.Player.IsStaggering()
                    && r.Player.GetCurrentWeapon() == r.Item
                    && Time.time - r.Since <= RunTimeout && StillLastAttack(r.Player, r.Attack))
                {
                    Jotunn.Logger.LogInfo("special " + r.Def.Id + ": no hit frame came, fired at the attack's end");
                    try { OnHitFrame(r.Attack); }
                    catch (Exception e) { s_running = null; Warn(r.Def.Id + " end", e); }
                }
                else if (r.Attack == null || r.Attack.IsDone() || !r.Player || r.Player.IsDead()
                    || Time.time - r.Since > RunTimeout)
                {
                    s_running = null;
                }
                else if (r.Def.Hold && LetGo(r.Def.Slot))
                {
                    Fizzle(r);
                }
            }

            if (s_defs.Count == 0) return;
            for (var slot = 1; slot <= SecondarySlot; slot++)
            {
                // slot 3 is the weapon's own secondary attack key; slots 1 and 2 are SpecialKeys
                if (slot == SecondarySlot ? SecondaryPressed() : SpecialKeys.Pressed(slot) || PadCombos.SpecialPressed(slot))
                {
                    try { OnPress(slot); }
                    catch (Exception e) { Warn("key " + slot, e); }
                }
            }
        }

        /// <summary>
        /// Is this attack still the one the character is doing (or none at all)?
        /// </summary>
        private static bool StillLastAttack(Player p, Attack a)
        {
            if (!s_curAttackBound)
            {
                s_curAttackBound = true;
                try { s_curAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack"); }
                catch (Exception e) { Warn("m_currentAttack", e); }
            }
            if (s_curAttack == null)
            {
                return false;
            }
            var cur = s_curAttack(p);
            return cur == null || cur == a;
        }

        private static void OnPress(int slot)
        {
            var player = Player.m_localPlayer;
            var w = player ? player.GetCurrentWeapon() : null;
            var d = Find(w, slot);
            if (d == null) return;

            if (!d.Unlock.On.Value) return;                // switched off here: leave the key to the game

            if (slot != SecondarySlot && SpecialKeys.Clash(slot) != null)
            {
                return;
            }

            if (d.WhileAway != null && d.WhileAway(player, w))
            {
                return;
            }

            // Without the DoNonAttack patch the game never runs the hit frame.
            if (!d.Throws && !HookInstalled)
            {
                if (!s_toldOff)
                {
                    Message(player, T("$oly_special_off"));
                }
                s_toldOff = true;
                return;
            }

            if (!d.Unlock.At(w))
            {
                if (slot == SecondarySlot)
                {
                    // the weapon's own attack key: said only once
                    if (s_toldSecondaryLocked) return;
                    s_toldSecondaryLocked = true;
                }
                Message(player, T("$oly_special_locked_msg").Replace("{0}", T(d.NameToken)).Replace("{1}", d.Unlock.Level.Value.ToString()));
                return;
            }

            float left = CooldownLeft(d);
            if (left > 0f)
            {
                Message(player, T("$oly_special_not_ready").Replace("{0}", T(d.NameToken)).Replace("{1}", Mathf.CeilToInt(left).ToString()));
                ShowCooldown(player, d, left);
                return;
            }

            if (d.UseWhileAway != null && ThrowController.IsAway(player, w))
            {
                var text = d.UseWhileAway(player, w);
                if (!string.IsNullOrEmpty(text)) Message(player, text);
                return;
            }

            s_queued = d;
            s_queuedItem = w;
            s_queuedUntil = Time.time + QueueSeconds;
        }

        /// <summary>
        /// The weapon's own secondary attack key, when the player can take input.
        /// </summary>
        private static bool SecondaryPressed()
        {
            if (!(ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack")))
            {
                return false;
            }
            var player = Player.m_localPlayer;
            return player && Controls.CanTakeInput(player);
        }

        /// <summary>
        /// A hold-to-charge special's key is up, or the player blocks or jumps out of it.
        /// </summary>
        private static bool LetGo(int slot)
        {
            // the pad's combo holds Block with its Special button, so its own Block is no way out
            return !(SpecialKeys.Held(slot) || PadCombos.SpecialHeld(slot))
                || ZInput.GetButton("Block") || (ZInput.GetButton("JoyBlock") && !PadCombos.BlockFromCombo)   // out of the wind-up
                || ZInput.GetButtonDown("Jump") || ZInput.GetButtonDown("JoyJump"); // out of the wind-up
        }

        private static void Fizzle(Running r)
        {
            s_running = null;
            try { r.Attack?.Abort(); }
            catch (Exception e) { Warn(r.Def.Id + " abort", e); }
            // short retry gap
            float lockout = r.Def.FizzleLockout != null ? Mathf.Max(0f, r.Def.FizzleLockout()) : 1.5f;
            if (lockout > 0f && CooldownLeft(r.Def) < lockout)
            {
                s_readyAt[r.Def.Id] = Time.time + lockout;
            }
            try { r.Def.OnFizzle?.Invoke(r.Player, r.Item); }
            catch (Exception e) { Warn(r.Def.Id + " fizzle", e); }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo("special " + r.Def.Id + ": let go, fizzled");
            }
        }

        private static void ClearQueue()
        {
            s_queued = null;
            s_queuedItem = null;
        }

        /// <summary>
        /// FixedUpdate, after the player's own: start the queued special once the player is free
        /// to start one, in this or a later FixedUpdate within the window.
        /// </summary>
        public static void FixedTick()
        {
            if (s_queued == null) return;

            var d = s_queued;
            var w = s_queuedItem;
            try
            {
                var player = Player.m_localPlayer;
                if (Time.time > s_queuedUntil
                    || !player || w == null || player.GetCurrentWeapon() != w
                    || !Controls.CanTakeInput(player) || CooldownLeft(d) > 0f || !d.Unlock.At(w))
                {
                    ClearQueue();
                    return;
                }
                // a hold-to-charge special whose key went up while it waited: nothing to start
                if (d.Hold && !SpecialKeys.Held(d.Slot) && !PadCombos.SpecialHeld(d.Slot))
                {
                    ClearQueue();
                    return;
                }
                // refused while this press was still queued: say why and stop
                var refusal = d.CanStart?.Invoke(player, w);
                if (refusal != null)
                {
                    Message(player, refusal);
                    ClearQueue();
                    return;
                }

                // stamina: checked up front; a special that pays at its hit frame pays then instead
                float stamina = d.Stamina != null ? Mathf.Max(0f, d.Stamina()) : 0f;
                stamina *= ThorBond.SpecialStamina(player, d);
                d.Template.m_attackStamina = d.StaminaAtHit ? 0f : stamina;
                float cost = AttackStamina(player, w, d.Template, stamina, d.StaminaAtHit);
                if (cost > 0f && !player.HaveStamina(cost + 0.1f))
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    ClearQueue();
                    return;
                }

                // AttackStarter hands the started attack back
                Attack a;
                if (!AttackStarter.TryStart(player, w, d.Template, out a))
                {
                    return;     // mid-attack or not ready: stays queued for the window
                }
                ClearQueue();

                if (d.Throws)
                {
                    // a throw: no cooldown here
                    try { d.OnStarted?.Invoke(player, w, a); }
                    catch (Exception e) { Warn(d.Id + " start", e); }
                    if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    {
                        Jotunn.Logger.LogInfo(string.Format("special {0} started ({1}, a throw, stamina {2:0.#})",
                            d.Id, a.m_attackAnimation, cost));
                    }
                }
                else
                {
                    // melee special: face the camera; the cooldown starts at the hit frame
                    FaceCamera(player);
                    s_running = new Running
                    {
                        Def = d, Attack = a, Player = player, Item = w,
                        Cost = d.StaminaAtHit ? cost : 0f, Since = Time.time,
                    };
                    try { d.OnStarted?.Invoke(player, w, a); }
                    catch (Exception e) { Warn(d.Id + " start", e); }
                    if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    {
                        Jotunn.Logger.LogInfo(string.Format("special {0} started ({1}, stamina {2:0.#})", d.Id, a.m_attackAnimation, cost));
                    }
                }
            }
            catch (Exception e)
            {
                ClearQueue();
                Warn(d.Id + " start", e);
            }
        }

        /// <summary>Attack.DoNonAttack postfix: the running special's hit frame.</summary>
        [HarmonyPatch]
        private static class DoNonAttackPatch
        {
            private static MethodBase s_target;
            private static bool s_checked;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                if (s_checked) return s_target != null;
                s_checked = true;
                var m = AccessTools.Method(typeof(Attack), "DoNonAttack");
                if (m != null && m.GetParameters().Length == 0) s_target = m;
                else Jotunn.Logger.LogWarning("Attack.DoNonAttack not found or changed (game update?): the special attacks are off");
                return s_target != null;
            }

            [HarmonyTargetMethod]
            private static MethodBase Target() { return s_target; }

            [HarmonyPostfix]
            private static void Postfix(Attack __instance)
            {
                if (s_running == null) return;
                try { OnHitFrame(__instance); }
                catch (Exception e) { Warn("hit frame", e); }
            }
        }

        private static void OnHitFrame(Attack a)
        {
            var r = s_running;
            if (r == null || a != r.Attack) return;
            s_running = null;

            var p = r.Player;
            if (!p || p != Player.m_localPlayer || p.IsDead()) return;

            if (r.Def.StaminaAtHit && r.Cost > 0f) p.UseStamina(r.Cost);
            StartCooldown(p, r.Def);

            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo("special " + r.Def.Id + ": hit frame");
            }
            try { r.Def.OnHit?.Invoke(p, r.Item, a); }
            catch (Exception e) { Warn(r.Def.Id, e); }
        }

        /// <summary>
        /// Attack.GetAttackStamina over a clone of the template, with the player and weapon set on it.
        /// If the method can't be bound, vanilla's formula (StaminaCost) when formulaFallback is set, else 0.
        /// </summary>
        internal static float AttackStamina(Player p, ItemDrop.ItemData w, Attack template, float baseCost, bool formulaFallback)
        {
            if (baseCost <= 0f || !p || w?.m_shared == null || template == null) return 0f;

            if (BindStamina())
            {
                try
                {
                    var clone = template.Clone();
                    s_atkCharacter(clone) = p;
                    s_atkWeapon(clone) = w;
                    clone.m_attackStamina = baseCost;
                    return Mathf.Max(0f, s_getAttackStamina(clone));
                }
                catch (Exception e) { Warn("stamina cost", e); }
            }
            return formulaFallback ? StaminaCost(p, w, baseCost) : 0f;
        }

        private static bool BindStamina()
        {
            if (s_staminaBound) return s_staminaOk;
            s_staminaBound = true;
            try
            {
                s_atkCharacter = AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
                s_atkWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
                var m = AccessTools.Method(typeof(Attack), "GetAttackStamina", Type.EmptyTypes);
                if (m != null && m.ReturnType == typeof(float))
                    s_getAttackStamina = AccessTools.MethodDelegate<Func<Attack, float>>(m, null, true);
                s_staminaOk = s_getAttackStamina != null;
                if (!s_staminaOk) Jotunn.Logger.LogWarning("special attacks: Attack.GetAttackStamina not found (game update?); vanilla's formula instead");
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("special attacks: Attack.GetAttackStamina can't be used (" + e.Message + "); vanilla's formula instead");
            }
            return s_staminaOk;
        }

        /// <summary>Vanilla's own cost formula, for when the attack method can't be bound.</summary>
        internal static float StaminaCost(Player p, ItemDrop.ItemData w, float baseCost)
        {
            if (baseCost <= 0f || !p || w?.m_shared == null) return 0f;
            var cost = baseCost * (1f + p.GetEquipmentAttackStaminaModifier());
            p.GetSEMan().ModifyAttackStaminaUsage(cost, ref cost, true);
            cost -= cost * 0.33f * p.GetSkillFactor(w.m_shared.m_skillType);
            return Mathf.Max(0f, cost);
        }

        internal static void FaceCamera(Player p)
        {
            p.transform.rotation = p.GetLookYaw();
            var rb = p.GetComponent<Rigidbody>();
            if (rb) rb.rotation = p.transform.rotation;
        }

        private static void StartCooldown(Player p, SpecialDef d)
        {
            float secs = d.Cooldown != null ? Mathf.Max(0f, d.Cooldown()) : 0f;
            secs *= ThorBond.SpecialCooldown(p, d) * SpartanBond.SpecialCooldown(p, d);
            if (secs <= 0f)
            {
                s_readyAt.Remove(d.Id);
                return;
            }
            s_readyAt[d.Id] = Time.time + secs;
            s_total[d.Id] = secs;
            ShowCooldown(p, d, secs);
        }

        /// <summary>Sets a special's cooldown from outside; zero or less clears it and its icon.</summary>
        public static void SetCooldown(Player p, SpecialDef d, float seconds)
        {
            if (d == null) return;
            if (seconds <= 0f)
            {
                s_readyAt.Remove(d.Id);
                try
                {
                    if (p && d.CooldownSE) p.GetSEMan().RemoveStatusEffect(d.CooldownSE.NameHash(), true);
                }
                catch (Exception e) { Warn(d.Id + " cooldown icon", e); }
                return;
            }
            seconds *= ThorBond.SpecialCooldown(p, d) * SpartanBond.SpecialCooldown(p, d);
            s_readyAt[d.Id] = Time.time + seconds;
            s_total[d.Id] = seconds;
            ShowCooldown(p, d, seconds);
        }

        // The countdown: the special's cooldown status effect, added or reset to the given seconds.
        private static void ShowCooldown(Player p, SpecialDef d, float seconds)
        {
            try
            {
                if (!p || !d.CooldownSE || !d.CooldownSE.m_icon || seconds <= 0f) return;
                if (OlyHud.PartShowing("right")) return;
                var sem = p.GetSEMan();
                var hash = d.CooldownSE.NameHash();
                var se = sem.GetStatusEffect(hash);
                if (!se)
                {
                    se = sem.AddStatusEffect(d.CooldownSE, true);
                }
                if (!se) return;
                se.ResetTime();
                se.m_ttl = seconds;
            }
            catch (Exception e) { Warn(d.Id + " cooldown icon", e); }
        }

        /// <summary>
        /// A special's line in a weapon's short tooltip (TipLines): name and key, plus what it does if it fits.
        /// A locked one is listed with the level it unlocks at.
        /// </summary>
        public static void Tip(TipLines t, SpecialDef d, string what)
        {
            if (t == null || d?.Unlock?.On == null || d.Unlock.Level == null || !d.Unlock.On.Value)
            {
                return;
            }
            string name = T(d.NameToken);
            if (!d.Unlock.At(t.Q))
            {
                t.Later(d.Unlock.Level.Value, name);      // unlocks at a level: the player sees it coming
                return;
            }
            string key;
            if (d.Slot == SecondarySlot)
            {
                key = SecondaryKeyLabel();
            }
            else
            {
                var shown = SpecialKeys.Key(d.Slot);
                key = shown != null ? TipLines.Key(shown.Value) : "";
            }
            var b = new System.Text.StringBuilder(name);
            if (!string.IsNullOrEmpty(key))
            {
                b.Append(" (").Append(key).Append(')');
            }
            if (!string.IsNullOrEmpty(what) && TipLines.Visible(b.ToString()) + 2 + TipLines.Visible(what) <= 34)
            {
                b.Append(": ").Append(what);
            }
            t.Add(b.ToString());
        }

        public static string TooltipLine(SpecialDef d, int q, string what)
        {
            if (d?.Unlock?.On == null || d.Unlock.Level == null || !d.Unlock.On.Value)
            {
                return "";      // switched off
            }
            string key;
            if (d.Slot == SecondarySlot)
            {
                // the weapon's own secondary attack, labelled with the player's binding for it
                key = T("$oly_special_secondary");
                var bound = SecondaryKeyLabel();
                if (!string.IsNullOrEmpty(bound))
                {
                    key += ", " + bound;
                }
            }
            else
            {
                var slot = SpecialKeys.Key(d.Slot);
                key = T("$oly_special_slot").Replace("{0}", d.Slot.ToString());
                if (slot != null && (int)slot.Value != 0)
                {
                    key += ", " + SpecialKeys.KeyLabel(slot.Value);
                }
            }
            var line = new System.Text.StringBuilder();
            line.Append(T("$oly_special_level").Replace("{0}", d.Unlock.Level.Value.ToString()))
                .Append(" - ").Append(T(d.NameToken)).Append(" (").Append(key).Append(')');
            if (!d.Unlock.At(q))
            {
                return "<color=#9a9a9a>" + line + " (" + T("$oly_special_locked") + ")</color>";
            }
            if (!string.IsNullOrEmpty(what))
            {
                line.Append(": ").Append(what);
            }
            return line.ToString();
        }

        /// <summary>The key the player has bound to the secondary attack, as the game writes it.</summary>
        private static string SecondaryKeyLabel()
        {
            try
            {
                string bound = ZInput.instance?.GetBoundKeyString("SecondaryAttack", true);
                return string.IsNullOrEmpty(bound) ? "" : (bound.StartsWith("$") ? T(bound) : bound);
            }
            catch (Exception)
            {
                return "";
            }
        }

        private static void Message(Player p, string text)
        {
            if (p && !string.IsNullOrEmpty(text))
            {
                p.Message(MessageHud.MessageType.Center, text);
            }
        }

        private static void Warn(string what, Exception e)
        {
            if (s_failed.Add(what))
            {
                Jotunn.Logger.LogWarning("special attack " + what + " failed: " + e);
            }
        }

        private static string T(string token) { return LocalizationManager.Instance.TryTranslate(token); }

        public static bool HookInstalled
        {
            get
            {
                if (s_installed) return true;       // latches: the patches never un-apply
                try
                {
                    var m = AccessTools.Method(typeof(Attack), "DoNonAttack");
                    var info = m != null ? Harmony.GetPatchInfo(m) : null;
                    if (info != null)
                    {
                        foreach (var p in info.Postfixes)
                        {
                            if (p.owner == "com.olympianarsenal.valheim" && p.PatchMethod?.DeclaringType == typeof(DoNonAttackPatch))
                                return s_installed = true;
                        }
                    }
                }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Could not read the DoNonAttack patches: " + e.Message);
                }
                return false;
            }
        }
        private static bool s_installed;
    }

    /// <summary>
    /// One special: its name token, slot, unlock gating, the attack template it plays, its stamina and
    /// cooldown, and the callbacks for its start, hit and fizzle.
    /// </summary>
    internal sealed class SpecialDef
    {
        public string Id;
        public string NameToken;
        public int WeaponId;                // the weapon it belongs to
        public int Slot;                    // SpecialKeys slot, 1..2, or 3: the weapon's own secondary attack
        public Func<ItemDrop.ItemData, bool> IsOurs;
        public Unlock Unlock;               // gating
        public Attack Template;             // the attack the game plays
        public Func<float> Stamina;
        public bool StaminaAtHit;           // pays at the hit frame, not the start
        public Func<float> Cooldown;
        public bool Hold;                   // needs its key held
        public Func<float> FizzleLockout;
        public Action<Player, ItemDrop.ItemData> OnFizzle;       // key let go before it went off
        public Func<Player, ItemDrop.ItemData, bool> WhileAway;  // the press is ignored while this holds
        public Func<Player, ItemDrop.ItemData, string> UseWhileAway;  // a press while the weapon is away
        public Func<Player, ItemDrop.ItemData, string> CanStart; // a reason the start is refused, or null
        public Action<Player, ItemDrop.ItemData, Attack> OnHit;  // the effects, on the attack's hit frame
        public bool Throws;                 // projectile shape: Template must throw a ThrownWeapon
        public bool HitAtEndIfMissed;       // fire at the attack's end if its animation never reaches the hit frame
        public Action<Player, ItemDrop.ItemData, Attack> OnStarted;  // after the attack starts
        public Sprite Icon;
        // our own status effect, one per special, shown while recharging
        internal StatusEffect CooldownSE;
    }

    /// <summary>Shared helpers for a special's hits.</summary>
    internal static class SpecialHits
    {
        /// <summary>A creature the player may hit: an enemy, or a player when both have PvP on.</summary>
        public static bool IsFoe(Player p, Character ch)
        {
            if (!p || !ch)
            {
                return false;
            }
            if (!ch.IsPlayer())
            {
                return BaseAI.IsEnemy(p, ch);
            }
            return p.IsPVPEnabled() && ch.IsPVPEnabled();
        }

        /// <summary>
        /// What the game gives for a landed attack, once for all its hits: hit effects at the average point,
        /// adrenaline, skill raise, health return and eitr.
        /// </summary>
        public static void Finish(Attack a, Player p, ItemDrop.ItemData w, int hits, Vector3 avgPoint, float maxAdrenalineMult, bool effects = true)
        {
            if (a == null || !p || w?.m_shared == null || hits <= 0)
            {
                return;
            }
            var shared = w.m_shared;
            if (effects)
            {
                shared.m_hitEffect?.Create(avgPoint, Quaternion.identity, null, 1f, -1, p.GetZDOID());
                a.m_hitEffect?.Create(avgPoint, Quaternion.identity, null, 1f, -1, p.GetZDOID());
            }
            if (maxAdrenalineMult > 0f)
            {
                p.AddAdrenaline(a.m_attackAdrenaline * maxAdrenalineMult);
            }
            if ((a.m_skillHitType & DestructibleType.Character) != 0)
            {
                p.RaiseSkill(shared.m_skillType, a.m_raiseSkillAmount);
            }
            if (a.m_attackHealthReturnHit > 0f)
            {
                p.Heal(a.m_attackHealthReturnHit * hits, true);
            }
            if (a.m_attackEitrAdd > 0f)
            {
                p.AddEitr(a.m_attackEitrAdd * hits);
            }
        }
    }
}
