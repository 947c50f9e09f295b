using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // The silver sense: pings while a silver vein is nearby, using the Wishbone's ping effects. Detection takes the
    // nearest silver vein beacon in range, or a broken-off chunk of a struck vein (PickVeinChunks) when that is closer.
    // Pings every half second up close, every five seconds at the edge of the range.
    internal static class PickSense
    {
        internal const float CloseInterval = 0.5f;
        internal const float FarInterval = 5f;

        internal static EffectList Near, Med, Far;
        private static List<Beacon> s_all;
        private static bool s_bound;

        private static readonly int SilverVein = "silvervein".GetStableHashCode();
        private static readonly List<Beacon> s_inRange = new List<Beacon>();

        // One answer per beacon instance id
        private static readonly Dictionary<int, bool> s_isSilver = new Dictionary<int, bool>();

        // Past this many cached beacons the cache starts over
        private const int CacheLimit = 2048;

        // The "Huldra Pick / Silver sense range" setting, clamped to 5..50 m; 50 m without it
        internal static float Range => Weapons.HuldraPick.SenseRange != null
            ? Mathf.Clamp(Weapons.HuldraPick.SenseRange.Value, 5f, 50f)
            : 50f;

        // Whether the sense is unlocked at this quality and not held back
        internal static bool Active(int quality) => !Weapons.HuldraPick.SenseHeld
            && Weapons.HuldraPick.Sense != null && Weapons.HuldraPick.Sense.At(quality);

        internal static void Register()
        {
            // The Wishbone's own ping effects, or the ping prefabs by name when those are missing
            var wishbone = PrefabManager.Cache.GetPrefab<ItemDrop>("Wishbone");
            var se = wishbone ? wishbone.m_itemData?.m_shared?.m_equipStatusEffect as SE_Finder : null;
            if (se != null && HasEffects(se.m_pingEffectNear) && HasEffects(se.m_pingEffectMed) && HasEffects(se.m_pingEffectFar))
            {
                Near = Effects.With(se.m_pingEffectNear);
                Med = Effects.With(se.m_pingEffectMed);
                Far = Effects.With(se.m_pingEffectFar);
                Logger.LogInfo("Huldra Pick: silver sense uses the Wishbone's pings");
            }
            else
            {
                Logger.LogWarning("Huldra Pick: the Wishbone's ping effects were not found; using the ping prefabs by name");
                Near = Effects.With(null, "vfx_WishbonePing", "sfx_WishbonePing_near");
                Med = Effects.With(null, "vfx_WishbonePing", "sfx_WishbonePing_med");
                Far = Effects.With(null, "vfx_WishbonePing", "sfx_WishbonePing_far");
            }
            Bind();
        }

        private static bool HasEffects(EffectList list) => list?.m_effectPrefabs != null && list.m_effectPrefabs.Length > 0;

        // The private list every beacon registers into; without it the sense falls back to
        // FindBeaconsInRange
        private static void Bind()
        {
            if (s_bound) return;
            s_bound = true;
            try
            {
                s_all = AccessTools.Field(typeof(Beacon), "m_instances")?.GetValue(null) as List<Beacon>;
            }
            catch (Exception) { s_all = null; }
            if (s_all == null) Logger.LogWarning("Huldra Pick: Beacon.m_instances not found (game update?); the silver sense uses Beacon.FindBeaconsInRange");
        }

        // The nearest thing the sense rings on within range: a silver vein's beacon, or a closer chunk of a struck vein.
        // One bound is shared between the two scans.
        internal static Component Nearest(Vector3 pos, float range)
        {
            var bestDist = range;
            var best = NearestBeacon(pos, ref bestDist);
            var chunk = PickVeinChunks.Nearest(pos, ref bestDist);
            return chunk ? (Component)chunk : best;
        }

        private static Beacon NearestBeacon(Vector3 pos, ref float bestDist)
        {
            Bind();
            Beacon best = null;
            if (s_all != null)
                for (int i = 0; i < s_all.Count; i++) Consider(s_all[i], pos, ref best, ref bestDist);
            else
            {
                s_inRange.Clear();
                Beacon.FindBeaconsInRange(pos, s_inRange);
                for (int i = 0; i < s_inRange.Count; i++) Consider(s_inRange[i], pos, ref best, ref bestDist);
                s_inRange.Clear();
            }
            return best;
        }

        private static void Consider(Beacon b, Vector3 pos, ref Beacon best, ref float bestDist)
        {
            if (!b || !b.gameObject.activeInHierarchy) return;
            var d = Vector3.Distance(pos, b.transform.position);
            if (d >= bestDist || !IsSilver(b)) return;
            best = b;
            bestDist = d;
        }

        // Whether the beacon's ZNetView is a silver vein; a beacon without a valid ZNetView is not, and isn't cached.
        private static bool IsSilver(Beacon b)
        {
            var id = b.GetInstanceID();
            if (s_isSilver.TryGetValue(id, out var known)) return known;
            var view = b.GetComponentInParent<ZNetView>();
            if (!view || !view.IsValid()) return false;
            var ok = view.GetZDO().GetPrefab() == SilverVein;
            if (s_isSilver.Count >= CacheLimit) s_isSilver.Clear();
            s_isSilver[id] = ok;
            return ok;
        }

        // A near, med or far ping by the fraction of the sense range, then the rune pulse.
        internal static void Ping(Player p, float fraction, int quality)
        {
            if (!p) return;
            var list = fraction < 0.2f ? Near : fraction < 0.6f ? Med : Far;
            var t = p.transform;
            if (list != null) list.Create(t.position, t.rotation, t, 1f, -1, p.GetZDOID());
            OlyPickPulse.Fire(p, quality);
        }
    }
}
