/*
 * Keeps the local player's Thor bar. Hits dealt, damage taken, parries and storms fill it, and it
 * drains while the power status effect runs. The power starts or stops from a button, a pad combo
 * or auto-start. Tick runs each frame. Adopt reloads the bar from the player's custom data when
 * the local player changes, and TickPlayer then handles, in order: death, drain, storm gain, the
 * delayed strike, input, saving and publishing. The bar, active flag and level are packed into one
 * ZDO int that Read and GlowOf decode, and a Harmony patch feeds hits in through OnHitDealt.
 */
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The meter and the motion, and nothing drawn. It works with no HUD at all.
    internal static class ThorMeter
    {
        public const string SaveKey = "oly_thor_bar";
        /// <summary>
        /// Reaching 99.5 snaps the bar to 100 and counts as full.
        /// </summary>
        private const float FullAt = 99.5f;
        /// <summary>
        /// For this many seconds after a start, Toggle ignores a stop.
        /// </summary>
        private const float GuardSeconds = 2f;
        /// <summary>
        /// The "not enough bar" message shows at most once per 5 seconds.
        /// </summary>
        private const float NeedHalfEvery = 5f;

        /// <summary>
        /// A stable hash gives the same key on every machine.
        /// </summary>
        public static readonly int ZdoKey = StringExtensionMethods.GetStableHashCode("oly_thor");

        // Bar fifth in the low seven bits, active in bit 7, set level in bits 8-11.
        public static int ZdoValue(int bar5, bool active, int level)
            => Mathf.Clamp(bar5, 0, 100) | (active ? 0x80 : 0) | (Mathf.Clamp(level, 0, 15) << 8);
        /// <summary>
        /// This reverses ZdoValue. For example, bar5 35, active and level 3 pack as 35 | 0x80 |
        /// 0x300 = 931, which decodes back to 35, true, 3.
        /// </summary>
        public static void Decode(int v, out int bar5, out bool active, out int level)
        { bar5 = v & 0x7F; active = (v & 0x80) != 0; level = (v >> 8) & 0xF; }

        /// <summary>
        /// WearingSet means the set effect is present. Wearing also needs ThorSettings.On.
        /// </summary>
        public static bool Wearing, WearingSet;
        public static float Bar;                  // 0..100
        public static bool Active;
        /// <summary>
        /// SetLevel follows the worn set every frame. ActiveLevel is fixed at start, so drain and
        /// storm keep that level.
        /// </summary>
        public static int SetLevel = 1, ActiveLevel = 1;

        private static Player s_player;
        private static ZNetView s_nview;
        /// <summary>
        /// Starting at -100 means the first message is never held back.
        /// </summary>
        private static float s_needHalfAt = -100f;
        private static bool s_dead;
        private static int s_lastZdo = -1;

        /// <summary>
        /// This makes the snap to 100 happen once per fill. A drop below FullAt re-arms it.
        /// </summary>
        private static bool s_wasFull;
        private static int s_lastSaved = -1;

        /// <summary>
        /// The points hits may still add. It refills at MaxPerSecond per second and is capped at
        /// MaxPerSecond.
        /// </summary>
        private static float s_hitBudget;

        // Keeps a start and a stop from landing on the same press.
        private static float s_guardUntil;

        // The follow-up strike, a moment after the power starts.
        private const float StrikeDelay = 0.6f;
        /// <summary>
        /// A value of 0 means no strike is pending.
        /// </summary>
        private static float s_strikeAt;
        private static bool s_strikeFull;
        private static int s_strikeLevel;

        public static void Tick()
        {
            var p = Player.m_localPlayer;
            // With no local player, the cached state is cleared once and then nothing runs. Errors
            // go to WarnOnce, so the next frame tries again.
            if (!p) { if (s_player != null) Forget(); return; }
            try
            {
                if (p != s_player) Adopt(p);
                TickPlayer(p, Time.deltaTime);
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the Power of Thor bar", e); }
        }

        /// <summary>
        /// Resets all per-player state and loads the saved bar, which falls back to 0 when it is
        /// missing or does not parse. Setting s_wasFull and s_lastSaved from the loaded value stops
        /// a fresh snap and an instant resave.
        /// </summary>
        private static void Adopt(Player p)
        {
            s_player = p;
            s_nview = p.GetComponent<ZNetView>();
            Active = false; ActiveLevel = 1; s_dead = false; s_lastZdo = -1;
            s_hitBudget = ThorSettings.MaxPerSecond;
            s_guardUntil = 0f;
            Bar = 0f;
            if (p.m_customData != null && p.m_customData.TryGetValue(SaveKey, out var s)
                && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                Bar = Mathf.Clamp(v, 0f, 100f);
            s_wasFull = Bar >= FullAt;
            s_lastSaved = Mathf.FloorToInt(Bar);
        }

        /// <summary>
        /// Clearing Wearing also hides ThorHud.
        /// </summary>
        private static void Forget()
        { s_player = null; s_nview = null; Wearing = WearingSet = false; Active = false; }

        private static void TickPlayer(Player p, float dt)
        {
            var se = p.GetSEMan();
            var set = se?.GetStatusEffect(SE_OLY_ThorSet.Hash) as SE_OLY_ThorSet;
            WearingSet = set != null;
            Wearing = WearingSet && ThorSettings.On;
            SetLevel = set != null ? Quality.Clamp(set.Level) : 1;

            // On the first dead frame this stops the power, may empty the bar, and forces a save.
            // Every dead frame publishes 0. Clearing s_dead later lets the next death run the same
            // steps.
            if (p.IsDead())
            {
                if (!s_dead)
                {
                    s_dead = true;
                    if (Active) Stop(p, true);
                    if (ThorSettings.DeathEmpties) Bar = 0f;
                    Save(p, true);
                }
                WriteZdo(0);
                return;
            }
            s_dead = false;

            // The hit budget refills every living frame.
            s_hitBudget = Mathf.Min(ThorSettings.MaxPerSecond, s_hitBudget + ThorSettings.MaxPerSecond * dt);

            if (Active)
            {
                // If the set comes off, the power stops. If the effect is gone some other way,
                // only Active clears, and a bar under 1 drops to 0.
                var eff = se?.GetStatusEffect(SE_OLY_Thor.Hash) as SE_OLY_Thor;
                if (!Wearing) Stop(p, true);
                else if (!eff) { if (Bar < 1f) Bar = 0f; Active = false; }
                else
                {
                    eff.Apply();
                    // The drain is 100 / FullTime per second, so a full bar lasts FullTime
                    // seconds. With FullTime 20 that is 5 points per second.
                    Bar -= 100f / ThorSettings.FullTime(ActiveLevel) * dt;
                    if (Bar <= 0f) { Bar = 0f; Stop(p, true); }
                }
            }
            // While the power is down, a storm adds 1 point per StormSecondsPerPoint seconds, so 4
            // gives 0.25 per second. A value of 0 turns this off.
            if (Active) ThorStorm.TickRod(p, ActiveLevel);
            else if (Wearing && ThorSettings.StormSecondsPerPoint > 0f)
            {
                ThorStorm.Weather(p, out _, out bool storming);
                if (storming) Add(dt / ThorSettings.StormSecondsPerPoint);
            }

            // The strike fires once. It is dropped if the power ended first: a full start blasts,
            // otherwise a bolt starts.
            if (s_strikeAt > 0f && Time.time >= s_strikeAt)
            {
                s_strikeAt = 0f;
                if (Active)
                {
                    if (s_strikeFull) ThorStorm.Blast(p, s_strikeLevel);
                    else ThorStorm.StartBolt(p);
                }
            }

            // A drop below full re-arms the full mark.
            if (Bar < FullAt) s_wasFull = false;

            // A press toggles the power. Without a press, auto-start fires quietly at full.
            if (Wearing && (Controls.Pressed(Controls.RageButton) || PadCombos.ArmorPressed())) Toggle(p);
            else if (!Active && Wearing && Controls.RageAutoStart != null && Controls.RageAutoStart.Value && Bar >= FullAt)
                TryStart(p, true);

            Save(p, false);
            // Publishes 0 when the set is not worn, so other readers see level 0.
            WriteZdo(Wearing ? ZdoValue(Bar5(), Active, SetLevel) : 0);
        }

        // The bar floored to a multiple of five.
        public static int Bar5() => Mathf.Clamp(Mathf.FloorToInt(Bar / 5f + 0.0001f) * 5, 0, 100);

        /// <summary>
        /// A stop is honoured only after the guard window.
        /// </summary>
        private static void Toggle(Player p)
        {
            if (Active) { if (Time.time >= s_guardUntil) Stop(p, false); }
            else TryStart(p, false);
        }

        /// <summary>
        /// Returns whether the power started. The quiet flag hides the message.
        /// </summary>
        public static bool TryStart(Player p, bool quiet)
        {
            if (!p || !Wearing || Active || p.IsDead()) return false;
            // This also blocks a new start inside the guard window of the last one.
            if (Time.time < s_guardUntil) return false;

            float need = ThorSettings.MinStart;
            // The 0.001 slack lets 49.9995 count as 50. Exactly 50 uses its own key; any other
            // value fills {0} in the format text.
            if (Bar + 0.001f < need)
            {
                if (!quiet && Time.time - s_needHalfAt >= NeedHalfEvery)
                {
                    s_needHalfAt = Time.time;
                    string m = Mathf.Approximately(need, 50f) ? "$oly_thor_needhalf"
                        : Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_thor_needfmt")
                                     .Replace("{0}", need.ToString("0"));
                    p.Message(MessageHud.MessageType.Center, m);
                }
                return false;
            }

            var se = p.GetSEMan();
            var eff = OlympianArsenal.Armor.ThorArmor.PowerEffect;
            if (se == null || !eff) return false;

            // Decided before the add, so the strike uses the bar as it was at the start.
            bool full = Bar >= FullAt;
            int lvl = SetLevel;
            var started = se.AddStatusEffect(eff, true) as SE_OLY_Thor;
            // If the add gives back no SE_OLY_Thor, the one already on the player is used.
            if (!started) started = se.GetStatusEffect(SE_OLY_Thor.Hash) as SE_OLY_Thor;
            if (!started) return false;
            // Begin gets the seconds left: the bar fraction times FullTime. A bar of 60 with
            // FullTime 20 gives 12 seconds.
            started.Begin(lvl, Bar / 100f * ThorSettings.FullTime(lvl));
            Active = true; ActiveLevel = lvl;
            s_guardUntil = Time.time + GuardSeconds;
            ThorStorm.ResetCount();
            try { p.StartEmote("shrug", true); } catch (Exception e) { SE_OLY_ThorSet.WarnOnce("the start pose", e); }
            s_strikeAt = Time.time + StrikeDelay;
            s_strikeFull = full;
            s_strikeLevel = lvl;
            // Publishes at once instead of waiting for the end of the frame.
            WriteZdo(ZdoValue(Bar5(), true, SetLevel));
            return true;
        }

        public static void Stop(Player p, bool quiet)
        {
            // The flag and the pending strike clear before SEMan is touched, so the power ends
            // even if removal throws.
            Active = false;
            s_strikeAt = 0f;
            try
            {
                var se = p ? p.GetSEMan() : null;
                if (se == null) return;   // the bar drains whether or not the buff can be removed
                se.RemoveStatusEffect(SE_OLY_Thor.Hash, quiet);
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("ending Power of Thor", e); }
            Save(p, true);
        }

        // ---------------------------------------------------------------- counting

        public static void OnHitDealt(Character target, HitData hit)
        {
            // Only hits by the cached local player on living targets that are not players or tamed
            // count.
            var p = s_player;
            if (!Wearing || !p || hit == null || !target) return;
            // The set's own strikes do not feed the bar.
            if (ThorStorm.InOwnHit) return;
            if (hit.GetAttacker() != p) return;
            if (target.IsPlayer() || target.IsTamed() || target.IsDead()) return;

            float dealt = hit.GetTotalDamage();
            if (dealt <= 0f) return;

            // While the power is up, hits go to the storm instead of the bar.
            if (Active)
            {
                ThorStorm.OnHit(p, target, hit, ActiveLevel);
                return;
            }

            float hp = target.GetMaxHealth();
            // Points are PerHit plus PerFifth for each fifth of the target's max health dealt.
            // With PerHit 1, PerFifth 5 and 50 damage on 500 health: 1 + 5 × 0.5 = 3.5, then
            // capped by MaxPerHit and the remaining budget.
            float pts = ThorSettings.PerHit + (hp > 0f ? ThorSettings.PerFifth * (dealt / hp) / 0.2f : 0f);
            pts = Mathf.Min(new[] { pts, ThorSettings.MaxPerHit, s_hitBudget });
            if (pts <= 0f) return;
            s_hitBudget -= pts;
            Add(pts);
        }

        /// <summary>
        /// Each 2.5% of max health lost earns PerTaken. 10 damage on 200 health gives 2 × PerTaken,
        /// capped at MaxPerTaken.
        /// </summary>
        public static void OnDamageTaken(Character me, float damage, Character attacker)
        {
            if (!Wearing || Active || damage <= 0f || !me || me != s_player) return;
            if (!attacker || attacker.IsPlayer() || attacker.IsTamed()) return;
            float max = me.GetMaxHealth();
            if (max <= 0f) return;
            Add(Mathf.Min(ThorSettings.MaxPerTaken, ThorSettings.PerTaken * (damage / max) / 0.025f));
        }

        public static void OnParry()
        {
            if (!Wearing || Active) return;
            Add(ThorSettings.PerParry);
        }

        // ------------------------------------------------------------------- bar

        public static void Add(float pts)
        {
            // Ignored while active, and for zero, negative or NaN points.
            if (Active || pts <= 0f || float.IsNaN(pts)) return;
            Bar = Mathf.Clamp(Bar + pts, 0f, 100f);
            if (Bar >= FullAt && !s_wasFull) { Bar = 100f; s_wasFull = true; }
        }

        // Direct writes go through here so the full mark fires once.
        public static void SetBar(float v)
        {
            // Clearing s_wasFull and then adding a tiny amount sends a full value through Add's
            // snap. The save is forced.
            Bar = Mathf.Clamp(v, 0f, 100f);
            s_wasFull = false;
            if (Bar >= FullAt) Add(0.0001f);
            Save(Player.m_localPlayer, true);
        }

        /// <summary>
        /// The bar is written with up to two decimals, so 37.256 is stored as "37.26".
        /// </summary>
        private static void Save(Player p, bool force)
        {
            if (!p || p.m_customData == null) return;
            int floor = Mathf.FloorToInt(Bar);   // saved once per whole point unless forced
            if (!force && floor == s_lastSaved) return;
            s_lastSaved = floor;
            p.m_customData[SaveKey] = Bar.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private static void WriteZdo(int value)
        {
            if (value == s_lastZdo) return;
            // Only the ZDO's owner writes. s_lastZdo changes only after a write, so a skipped
            // value is tried again later.
            if (!s_nview || !s_nview.IsValid() || !s_nview.IsOwner()) return;
            s_nview.GetZDO().Set(ZdoKey, value, false);
            s_lastZdo = value;
        }

        /// <summary>
        /// Returns 0 without a valid view or ZDO, which decodes as level 0.
        /// </summary>
        public static int Read(ZNetView nview)
        {
            if (!nview || !nview.IsValid()) return 0;
            var z = nview.GetZDO();
            return z == null ? 0 : z.GetInt(ZdoKey, 0);
        }

        /// <summary>
        /// Level 0 gives no glow. A resting bar glows by bar5 / 100, so 35 gives 0.35. An active
        /// power gives 1.
        /// </summary>
        public static float GlowOf(int zdoValue, out bool active, out int level)
        {
            Decode(zdoValue, out int b, out active, out level);
            if (level <= 0) return 0f;
            if (!active) return Mathf.Clamp01(b / 100f);
            return 1f;
        }
    }

    // ---------------------------------------------------------------- damage dealt

    [HarmonyPatch(typeof(Character), "Damage")]
    internal static class ThorDamageDealtPatch
    {
        /// <summary>
        /// Runs after Character.Damage. The cheap Wearing check skips the call for everyone else.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (!ThorMeter.Wearing) return;
            try { ThorMeter.OnHitDealt(__instance, hit); }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("counting a hit", e); }
        }
    }

    // The full set keeps the local wearer from getting wet.
    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
    internal static class ThorWetPatch
    {
        // Returning false skips the original with a null result. This blocks the wet effect only
        // for the local player wearing the set while NoWet is on. On error, the original runs.
        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            if (nameHash != SEMan.s_statusEffectWet || !ThorSettings.NoWet) return true;
            try
            {
                var p = Player.m_localPlayer;
                if (!p || __instance != p.GetSEMan()) return true;
                if (!__instance.HaveStatusEffect(SE_OLY_ThorSet.Hash)) return true;
                __result = null;
                return false;
            }
            catch (Exception e) { SE_OLY_ThorSet.WarnOnce("keeping you dry", e); return true; }
        }
    }
}
