/*
 * Two helpers for the Huldra Pick's silver sense. The first is a short glow on the drawn pick's
 * runes: PickSense.Ping calls Fire, which checks the player, the gain setting and the weapon, then
 * binds the reflected field once. It attaches or reuses one OlyPickPulse on the right-hand item
 * instance and calls Begin, which prepares a property block per glow slot. Update then drives the
 * brightness envelope and clears the blocks at its end. The second, PickVeinChunks, uses Harmony
 * postfixes to register silver fragment colliders by name. Its Nearest scans them for the sense,
 * dropping veins whose rock is gone.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // A half-second bloom on the equipped pick's runes when the silver sense pings while the pick is drawn. Only the
    // local player's pick. The glow is an emission map swapped in per renderer with property blocks, so the shared
    // materials stay untouched and clearing the blocks restores the model.
    public class OlyPickPulse : MonoBehaviour
    {
        /// <summary>
        /// The envelope rises from 0 to 1 over Rise seconds, then falls back to 0 over Fade
        /// seconds, so a pulse lasts 0.51 s before Update clears it.
        /// </summary>
        private const float Rise = 0.06f;
        private const float Fade = 0.45f;

        /// <summary>
        /// Reflected accessor to VisEquipment's private right-hand instance field; Bind sets it,
        /// and it stays null if binding failed.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, GameObject> s_rightInstance;
        /// <summary>
        /// s_bound is set before the attempt, so a failed bind is never retried; s_warned limits
        /// Warn to one log.
        /// </summary>
        private static bool s_bound;
        private static bool s_warned;
        private static int s_emissionMap;
        private static int s_emissionColor;

        /// <summary>
        /// One shared empty block, handed to each slot to drop the pulse's overrides.
        /// </summary>
        private static MaterialPropertyBlock s_empty;

        /// <summary>
        /// Per glow slot 0..2: the renderer's material index, whether the slot glows in this pulse,
        /// and that material's own emission colour.
        /// </summary>
        private readonly int[] m_index = new int[3];
        private readonly bool[] m_on = new bool[3];
        private readonly Color[] m_base = new Color[3];
        private Renderer m_renderer;
        /// <summary>
        /// Created once in Begin, one block per slot, and reused by later pulses.
        /// </summary>
        private MaterialPropertyBlock[] m_blocks;
        /// <summary>
        /// m_peak is the emission added at full envelope; m_time counts seconds since Begin.
        /// </summary>
        private float m_peak;
        private float m_time;
        /// <summary>
        /// True from a started pulse until ClearBlocks; it guards ClearBlocks against running
        /// twice.
        /// </summary>
        private bool m_running;

        // Called when silver sense pings from the equipped pick.
        internal static void Fire(Player p, int quality)
        {
            try
            {
                // The Unity bool check also rejects a destroyed player; other players' pings never
                // glow here.
                if (!p || p != Player.m_localPlayer) return;
                // The gain defaults to 1 when the config entry is missing; zero or less turns the
                // pulse off.
                var gain = Weapons.HuldraPick.GlowPulse != null ? Weapons.HuldraPick.GlowPulse.Value : 1f;
                if (gain <= 0f || !Weapons.HuldraPick.IsOurs(p.GetCurrentWeapon())) return;
                if (!Bind()) return;

                var vis = p.GetComponent<VisEquipment>();
                var instance = vis ? s_rightInstance(vis) : null;
                if (!instance) return;

                // One component per item instance, so repeated pings restart the same pulse rather
                // than stacking.
                var pulse = instance.GetComponent<OlyPickPulse>();
                if (!pulse) pulse = instance.AddComponent<OlyPickPulse>();
                pulse.Begin(quality, gain);
            }
            catch (Exception e) { Warn(e); }
        }

        private static bool Bind()
        {
            // Later calls only report the cached result of the first attempt.
            if (s_bound) return s_rightInstance != null;
            s_bound = true;
            try
            {
                s_rightInstance = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
                s_emissionMap = Shader.PropertyToID("_EmissionMap");
                s_emissionColor = Shader.PropertyToID("_EmissionColor");
            }
            catch (Exception e)
            {
                s_rightInstance = null;
                Logger.LogWarning($"Huldra Pick: the rune pulse is not available (VisEquipment changed?): {e.Message}");
            }
            return s_rightInstance != null;
        }

        private void Begin(int quality, float gain)
        {
            if (!m_renderer) m_renderer = FindRenderer();
            if (!m_renderer) return;

            // Resets the slots lit by a pulse still running, because m_on is recomputed below and
            // a slot not lit this time would otherwise keep its old glow.
            if (m_running) ClearBlocks();
            if (m_blocks == null)
            {
                m_blocks = new MaterialPropertyBlock[3];
                for (int i = 0; i < m_blocks.Length; i++) m_blocks[i] = new MaterialPropertyBlock();
            }

            // The map size is at least 2. The peak grows a quarter per tier above 1: tier 3 at
            // gain 1 gives 1.6 × 1.5 = 2.4, and tier 1 gives 1.6.
            var tier = Quality.Clamp(quality);
            var size = Mathf.Max(2, tier);
            m_peak = 1.6f * (1f + 0.25f * (tier - 1)) * gain;

            // A slot whose map wouldn't build stays dark for the whole strike.
            m_renderer.GetSharedMaterials(s_mats);
            var any = false;
            for (int i = 0; i < 3; i++)
            {
                m_on[i] = false;
                // A slot index outside the renderer's material list, or a missing map, leaves m_on
                // false for that slot.
                var idx = Weapons.HuldraPick.GlowSlots[i];
                m_index[i] = idx;
                if (idx < 0 || idx >= s_mats.Count) continue;
                var map = Weapons.HuldraPick.GlowMap(i, size);
                if (!map) continue;

                var mat = s_mats[idx];
                // A null material, or one without an emission colour, counts as black.
                m_base[i] = mat && mat.HasProperty(s_emissionColor) ? mat.GetColor(s_emissionColor) : Color.black;
                // Clearing drops whatever the previous pulse left in the block before the new map
                // goes in.
                m_blocks[i].Clear();
                m_blocks[i].SetTexture(s_emissionMap, map);
                m_on[i] = true;
                any = true;
            }
            // s_mats is a shared static buffer; emptying it keeps no material references between
            // calls.
            s_mats.Clear();
            // With no slot lit, the pulse never starts and m_running stays false.
            if (!any) return;

            m_time = 0f;
            m_running = true;
            // Update switches itself off when idle, so the component is re-enabled for each pulse.
            enabled = true;
            // Applies the map at once, with the base emission only.
            Apply(0f);
        }

        /// <summary>
        /// Prefers the first renderer of an OlyQualityLook anywhere below, inactive ones included.
        /// If both lookups fail, Begin returns, and the next ping tries again because m_renderer is
        /// still null.
        /// </summary>
        private Renderer FindRenderer()
        {
            var own = GetComponentInChildren<OlyQualityLook>(true);
            if (own && own.m_renderers != null && own.m_renderers.Length > 0 && own.m_renderers[0]) return own.m_renderers[0];

            // Without an OlyQualityLook, the plain model's renderer: root -> pickaxe.
            var body = transform.Find("pickaxe");
            return body ? body.GetComponent<Renderer>() : null;
        }

        private void Update()
        {
            if (!m_running)
            {
                enabled = false;
                return;
            }
            try
            {
                m_time += Time.deltaTime;
                // The pulse ends when its 0.51 s is up or the renderer has been destroyed.
                if (m_time >= Rise + Fade || !m_renderer)
                {
                    ClearBlocks();
                    enabled = false;
                    return;
                }

                // At 0.03 s this gives 0.03/0.06 = 0.5. At 0.285 s it gives 1 − 0.225/0.45 = 0.5.
                var envelope = m_time < Rise ? m_time / Rise : 1f - (m_time - Rise) / Fade;
                Apply(Mathf.Clamp01(envelope));
            }
            catch (Exception e)
            {
                // Any failure restores the materials and stops the pulse; only the first failure
                // is logged.
                ClearBlocks();
                enabled = false;
                Warn(e);
            }
        }

        // Lifts each glowing slot's emission above its material's own by the envelope's share of the peak.
        private void Apply(float envelope)
        {
            if (!m_renderer) return;
            // The same amount is added to red, green and blue. With a black base, a peak of 2.4
            // and an envelope of 0.5, the colour is (1.2, 1.2, 1.2, 1).
            var add = m_peak * envelope;
            for (int i = 0; i < 3; i++)
            {
                if (!m_on[i]) continue;
                var b = m_base[i];
                m_blocks[i].SetColor(s_emissionColor, new Color(b.r + add, b.g + add, b.b + add, 1f));
                // The material index limits the block to that one sub-material of the renderer.
                m_renderer.SetPropertyBlock(m_blocks[i], m_index[i]);
            }
        }

        // Hands every slot the pulse touched an empty block, which restores the shared material.
        private void ClearBlocks()
        {
            // m_running is cleared before the renderer check, so losing the renderer still ends
            // the pulse.
            if (!m_running) return;
            m_running = false;
            if (!m_renderer) return;
            if (s_empty == null) s_empty = new MaterialPropertyBlock();
            for (int i = 0; i < 3; i++)
            {
                // Only the slots lit by this pulse are reset; m_on is left as is until the next
                // Begin recomputes it.
                if (m_on[i]) m_renderer.SetPropertyBlock(s_empty, m_index[i]);
            }
        }

        private void OnDisable()
        {
            // When Update disables the component after clearing, the guard makes this a no-op.
            // Disabling from outside mid-pulse restores the materials.
            ClearBlocks();
        }

        private static void Warn(Exception e)
        {
            if (s_warned) return;
            s_warned = true;
            Logger.LogWarning($"Huldra Pick: rune pulse failed (the silver sense keeps pinging): {e}");
        }

        // Console preview: a near, med or far ping, with the rune pulse when the pick is drawn.
        internal static void Preview(Player p, string[] args, Terminal context)
        {
            // The second argument picks the bucket. Its fraction lands in Ping's bands (below 0.2
            // near, below 0.6 med, otherwise far), and an unknown word falls back to near.
            var bucket = args != null && args.Length > 1 ? args[1].ToLowerInvariant() : "near";
            var f = bucket == "far" ? 0.8f : bucket == "med" ? 0.4f : 0.1f;
            if (bucket != "near" && bucket != "med" && bucket != "far") bucket = "near";
            // Near stays null until PickSense.Register has set up the ping effects.
            if (PickSense.Near == null)
            {
                context?.AddString("oly_fx pickping: the silver sense pings are not set up (did the Huldra Pick register?)");
                return;
            }

            var item = p ? p.GetCurrentWeapon() : null;
            var pick = Weapons.HuldraPick.IsOurs(item);
            // Without the pick drawn, quality 3 is only a placeholder, because Fire returns early
            // for any other weapon.
            PickSense.Ping(p, f, pick ? Quality.Of(item) : 3);
            context?.AddString(pick
                ? "oly_fx pickping: a " + bucket + " ping with the rune pulse (\"Huldra Pick / Silver sense glow pulse\" sets its brightness)"
                : "oly_fx pickping: a " + bucket + " ping (draw the Huldra Pick to see the rune pulse too)");
        }

        public OlyPickPulse()
        {
        }

        /// <summary>
        /// A buffer reused by GetSharedMaterials so each pulse does not allocate a new list.
        /// </summary>
        private static readonly List<Material> s_mats = new List<Material>();
    }

    // Struck silver veins whose fragments the sense follows: every silver fragment registers its colliders when it
    // wakes, and a vein drops out once its rock is destroyed.
    internal static class PickVeinChunks
    {
        /// <summary>
        /// Names are matched by ordinal prefix, so any object whose name starts with one of these
        /// counts.
        /// </summary>
        private static readonly string[] FracPrefixes = { "silvervein_frac", "rock3_silver_frac" };

        private static bool IsSilverFrac(string name)
        {
            foreach (var p in FracPrefixes)
                if (name.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.Start))]
        private static class StartPatch
        {
            private static void Postfix(MineRock __instance)
            {
                try
                {
                    if (!__instance || !IsSilverFrac(__instance.name)) return;
                    var root = __instance.m_areaRoot ? __instance.m_areaRoot.transform : __instance.transform;
                    // Colliders come from m_areaRoot when it is set, otherwise from the rock
                    // itself. Inactive ones are included now and filtered by activeInHierarchy
                    // when scanned.
                    Add(__instance, root.GetComponentsInChildren<Collider>(includeInactive: true), "MineRock");
                }
                catch (Exception e) { Warn(e); }
            }
        }

        // One live vein and the colliders of its fragments.
        private sealed class Vein
        {
            /// <summary>
            /// The rock is the identity for duplicate checks, the liveness test and the coarse
            /// position test.
            /// </summary>
            public Component Rock;
            public Collider[] Chunks;
        }

        private static readonly List<Vein> s_veins = new List<Vein>();

        private static bool s_warned;
        /// <summary>
        /// Counts registrations; only the first three are logged.
        /// </summary>
        private static int s_logged;

        private static void Add(Component rock, Collider[] chunks, string kind)
        {
            // A rock already registered is ignored, found by a linear scan.
            foreach (var v in s_veins)
                if (v.Rock == rock) return;
            s_veins.Add(new Vein { Rock = rock, Chunks = chunks });
            if (s_logged++ < 3) Logger.LogDebug($"Huldra Pick: following struck silver {rock.name} ({kind}, {chunks.Length} chunks)");
        }

        // The closest live chunk of a struck vein inside the range the caller has so far, shrinking it as it looks.
        internal static Collider Nearest(Vector3 pos, ref float bestDist)
        {
            Collider best = null;
            try
            {
                // The loop runs backwards so that RemoveAt does not skip the next vein.
                for (var i = s_veins.Count - 1; i >= 0; i--)
                {
                    var v = s_veins[i];
                    // Drops a vein whose rock has since been destroyed
                    if (!v.Rock) { s_veins.RemoveAt(i); continue; }
                    // A coarse cull on the rock's position with 15 m of slack for chunks lying
                    // away from it. With bestDist 20, rocks more than 35 m away are skipped;
                    // comparing squared values avoids a square root.
                    var reach = bestDist + Margin;
                    if ((v.Rock.transform.position - pos).sqrMagnitude > reach * reach) continue;
                    foreach (var c in v.Chunks)
                    {
                        if (!c || !c.gameObject.activeInHierarchy) continue;
                        var d = Vector3.Distance(pos, c.bounds.center);
                        // Strictly closer wins, so the first chunk found keeps a tie. bestDist
                        // shrinks to the chunk's distance for the caller.
                        if (d >= bestDist) continue;
                        bestDist = d;
                        best = c;
                    }
                }
            }
            catch (Exception e) { Warn(e); }
            // Null when no chunk beat the bound passed in, which is then unchanged;
            // PickSense.Nearest prefers a chunk only in that closer case.
            return best;
        }

        private const float Margin = 15f;

        private static void Warn(Exception e)
        {
            if (s_warned) return;
            s_warned = true;
            Logger.LogWarning($"Huldra Pick: following a broken silver vein failed (buried veins still ping): {e.Message}");
        }

        // MineRock5 isn't only silver veins, so this filters by name
        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.Awake))]
        private static class AwakePatch
        {
            private static void Postfix(MineRock5 __instance)
            {
                try
                {
                    if (!__instance || !IsSilverFrac(__instance.name)) return;
                    // Here the colliders are taken from the MineRock5's own children.
                    Add(__instance, __instance.GetComponentsInChildren<Collider>(includeInactive: true), "MineRock5");
                }
                catch (Exception e) { Warn(e); }
            }
        }
    }
}
