/*
 * Registers the Draupnir Spear's second special: the spear's own throw plays with no damage of its
 * own, and after a delay a ring of extra spears drops around the ground under the crosshair.
 * CanStart and OnHit both run FindCentre, so a throw with no ground to aim at is refused, and one
 * whose aim is lost by the hit only shows a message. OnHit starts the Rain coroutine on the
 * player, which checks after the delay that the same spear is still held before it spawns
 * anything. BindConfig must run before Register, because the template reads Stamina.Value.
 */
using System;
using System.Collections;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Draupnir Spear, special 2 "Ninth night": the throw is the item's own throw animation with its registered hit suppressed (NoDamageTemplate);
    /// after a delay a ring of spears rains down around the point under the crosshair. Each is an extra spear (DraupnirSpear.Kind.Extra),
    /// so it stays where it lands and goes off with the next detonation.
    /// </summary>
    internal static class NinthNight
    {
        public const string Section = "Draupnir Spear - Ninth Night";

        internal static Unlock RainUnlock;
        internal static ConfigEntry<float> Stamina, Cooldown;
        internal static ConfigEntry<float> RingRadius, MaxDistance, Delay, DropHeight;
        internal static ConfigEntry<float> HitMultiplier;
        internal static ConfigEntry<int> Copies;

        private static SpecialDef s_def;

        public static void BindConfig(ConfigFile cfg)
        {
            RainUnlock = Unlock.Bind(cfg, Section, "Ninth night", 4,
                "Special 2 (F1 > Controls > Special 2 key): a ring of spears rains down around the point under the crosshair; each stays planted where it lands and goes off with your next detonation. Off: the key does nothing with the Draupnir Spear.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 40f, "Stamina per use (less with Spears skill, as for any attack).", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 30f, "Seconds before the next Ninth Night. It starts at the throw, so an interrupted one costs none.", new AcceptableValueRange<float>(0f, 300f));
            Copies = Cfg.Synced(cfg, Section, "Copies", 8, "How many spears rain down.", new AcceptableValueRange<int>(1, 16));
            RingRadius = Cfg.Synced(cfg, Section, "Ring radius", 3f, "Radius (m) of the ring the spears land in.", new AcceptableValueRange<float>(0.5f, 8f));
            MaxDistance = Cfg.Synced(cfg, Section, "Max distance", 30f, "How far away (m) the ring can be.", new AcceptableValueRange<float>(5f, 60f));
            Delay = Cfg.Synced(cfg, Section, "Delay", 1f, "Seconds between the throw and the rain.", new AcceptableValueRange<float>(0f, 3f));
            DropHeight = Cfg.Synced(cfg, Section, "Drop height", 12f, "How high above the ground (m) the spears appear.", new AcceptableValueRange<float>(4f, 30f));
            HitMultiplier = Cfg.Synced(cfg, Section, "Hit multiplier", 0.75f, "Damage of a falling spear that lands in a creature, as a multiple of a poke.", new AcceptableValueRange<float>(0f, 5f));
        }

        public static void Register()
        {
            // The item's own throw animation/sound, with no damage of its own
            Attack t = DraupnirSpear.ThrowAttack;
            // Without a throw attack or the ability to spawn, nothing is registered: s_def stays
            // null and no tooltip line is added.
            if (t == null || !DraupnirSpear.CanSpawn)
            {
                Logger.LogWarning("Ninth Night: the Draupnir Spear's throw is not available; special not registered");
                return;
            }
            // Falls back to "spear_throw" when the item's attack names no animation.
            string anim = string.IsNullOrEmpty(t.m_attackAnimation) ? "spear_throw" : t.m_attackAnimation;
            var template = SpecialAttacks.NoDamageTemplate(t, anim, Stamina.Value);
            // CanStart returns null to allow the start, an empty string when spears cannot spawn,
            // and the translated message when FindCentre finds no ground.
            s_def = new SpecialDef
            {
                Id = "Draupnir2",
                NameToken = "$oly_special_ninth",
                WeaponId = WeaponIds.Draupnir,
                Slot = 2,
                IsOurs = OlympianArsenal.Weapons.Draupnir.IsOurs,
                Unlock = RainUnlock,
                Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                CanStart = (p, item) => !DraupnirSpear.CanSpawn ? "" : (FindCentre(p, out _) ? null : LocalizationManager.Instance.TryTranslate("$oly_ninth_nothere")),
                OnHit = OnHit,
                Icon = SpecialAttacks.Icon("OLY_Draupnir")
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(WeaponIds.Draupnir, TooltipLine);
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null) return;
            if (!FindCentre(p, out Vector3 centre))
            {
                p.Message(MessageHud.MessageType.Center, LocalizationManager.Instance.TryTranslate("$oly_ninth_nothere"));
                return;
            }
            // The coroutine belongs to the player's component, so the delayed rain depends on that
            // object staying alive.
            p.StartCoroutine(Rain(p, w, centre));
        }

        private static IEnumerator Rain(Player p, ItemDrop.ItemData w, Vector3 centre)
        {
            float delay = Delay.Value;
            // With a delay of 0 there is no wait, and the code up to the first yield runs inside
            // StartCoroutine, in the same frame as the hit.
            if (delay > 0f) yield return new WaitForSeconds(delay);
            // Switching or dropping the spear during the delay cancels the rain, since the held
            // item must still be this same w.
            if (!p || p.IsDead() || DraupnirSpears.HeldDraupnir(p) != w) yield break; // the spear is no longer held
            // Max keeps at least one spear, so the angle step below never divides by zero.
            int copies = Mathf.Max(1, Copies.Value);
            float ring = RingRadius.Value;
            float height = DropHeight.Value;
            // A random start angle turns the ring on each cast; with 8 copies and a phase of 10,
            // spears fall at 10, 55, 100 … 325 degrees.
            float phase = UnityEngine.Random.Range(0f, 360f);
            int made = 0;
            for (int i = 0; i < copies; i++)
            {
                float angle = (phase + i * 360f / copies) * Mathf.Deg2Rad;
                // Each drop point lies on a horizontal circle of RingRadius at the centre's
                // height, and the spear starts DropHeight above it.
                Vector3 at = centre + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ring;
                Vector3 from = at + Vector3.up * height;
                // Something overhead with the drop point inside it: start the spear just below it
                if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.up, out RaycastHit top, height - 0.5f, Mask, QueryTriggerInteraction.Ignore)
                    && Physics.CheckSphere(from, 0.2f, Mask, QueryTriggerInteraction.Ignore))
                    from = top.point + Vector3.down * 0.3f;
                // The damage is HitMultiplier times the rune bonus, for example 0.75 × 1 = 0.75 of
                // a poke; made counts only the spawns that succeed, for the trace.
                if (DraupnirSpear.Spawn(p, w, from, Vector3.down, DraupnirSpear.Kind.Extra, HitMultiplier.Value * SpartanBond.RunicDamage(p), false)) made++;
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Logger.LogInfo($"Ninth Night: {made} of {copies} spears in a {ring:0.#} m ring at {centre}");
        }

        /// <summary>The ground under the point under the crosshair, or false when there is none.</summary>
        private static bool FindCentre(Player p, out Vector3 centre)
        {
            // On false, centre stays at zero and must not be used.
            centre = Vector3.zero;
            if (!p) return false;
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            Vector3 eye = p.GetEyePoint();
            Vector3 origin = cam != null ? cam.position : eye;
            Vector3 dir = cam != null ? cam.forward : p.GetLookDir();
            // fromEye is how far along the camera ray the eye lies; with the camera 4 m behind, it
            // is 4, and anything nearer, between the camera and the player, is skipped.
            float fromEye = Mathf.Max(0f, Vector3.Dot(eye - origin, dir));
            float dist = MaxDistance.Value;
            // If the ray hits nothing, the aim is a point MaxDistance straight ahead of the eye.
            Vector3 aim = eye + dir * dist;
            float best = float.MaxValue;
            // At most 24 hits fill s_hits, in no set order, so the loop picks the nearest itself.
            int n = Physics.RaycastNonAlloc(origin, dir, s_hits, dist + fromEye, Mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var h = s_hits[i];
                // Keeps the nearest hit beyond the eye.
                if (!h.collider || h.distance < fromEye || h.distance >= best) continue;
                // Ignores the player's own colliders.
                if (Projectile.FindHitObject(h.collider) == p.gameObject) continue;
                best = h.distance;
                aim = h.point;
            }
            // The camera ray can run past MaxDistance from the eye, so the aim is pulled back onto
            // that distance.
            if (Vector3.Distance(eye, aim) > dist) aim = eye + (aim - eye).normalized * dist;
            // Searches for ground from 1 m above the aim down to 40 m below it; a drop deeper than
            // that gives no centre.
            if (!Physics.Raycast(aim + Vector3.up * 1f, Vector3.down, out RaycastHit ground, 41f, Mask, QueryTriggerInteraction.Ignore)) return false;
            centre = ground.point;
            return true;
        }

        /// <summary>The layers the aim and the spears' drop points are checked against (cached).</summary>
        private static int Mask
        {
            // 0 means the mask is not built yet, so it is built once and then reused.
            get => s_mask == 0 ? s_mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle") : s_mask;
        }
        private static int s_mask;

        private static readonly RaycastHit[] s_hits = new RaycastHit[24];

        /// <summary>
        /// Fills {0} with the spear count (at least 1), {1} with the ring radius to one decimal,
        /// and {2} with the maximum distance in whole metres.
        /// </summary>
        private static void TooltipLine(TipLines t)
            => SpecialController.Tip(t, s_def, LocalizationManager.Instance.TryTranslate("$oly_special_ninth_tip")
                .Replace("{0}", TipLines.V(Mathf.Max(1, Copies.Value).ToString())).Replace("{1}", TipLines.V(RingRadius.Value.ToString("0.#"))).Replace("{2}", TipLines.V(MaxDistance.Value.ToString("0"))));
    }
}
