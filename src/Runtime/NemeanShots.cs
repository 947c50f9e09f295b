using System.Collections.Generic;
using UnityEngine;
using Jotunn.Managers;

namespace OlympianArsenal.Runtime
{
    /// The gauntlets' own moves, in kinds: jab, smash, counter, lash, rebound, anchor, smashdown, parry.
    /// The current move travels on the player's own ZDO: its kind, when it was thrown, the point it
    /// was thrown at, an extra hold for the anchor, and the creature it follows.
    internal static class NemeanShots
    {
        public const int None = 0, Jab = 1, Smash = 2, Counter = 3, Lash = 4, Rebound = 5, Anchor = 6, SmashDown = 7, Parry = 8;

        private static readonly int KindHash = StringExtensionMethods.GetStableHashCode("OLY_NemShotK");
        private static readonly int TimeHash = StringExtensionMethods.GetStableHashCode("OLY_NemShotT");
        private static readonly int PointHash = StringExtensionMethods.GetStableHashCode("OLY_NemShotP");
        private static readonly int LateHash = StringExtensionMethods.GetStableHashCode("OLY_NemShotL");
        private static readonly KeyValuePair<int, int> TargetHash = ZDO.GetHashZDOID("OLY_NemShotZ");

        /// How long each move's own animation runs.
        public static float Duration(int kind)
        {
            switch (kind)
            {
                case SmashDown: return Mathf.Max(0.6f, NemeanPoses.SmashEnd) + 0.02f;
                case Smash: return 1.6f;                             // windup + deep hold + recovery
                case Parry: return 0.45f + NemeanRig.ParryLag;
                case Counter: return 0.45f;
                case Anchor: return 1.6f;                            // windup + deep hold + recovery
                case Rebound: return Mathf.Max(Mathf.Max(1.05f, NemeanRig.RipAt() + 0.25f), NemeanPoses.ReboundEnd(NemeanRig.RipAt()) + 0.02f);
                case Lash: return 0.65f + NemeanPoses.LashWindup;    // the windup, then the lunge
                default: return 0.6f;
            }
        }

        /// Sets the move on this player's ZDO — the owner's client only; everyone around reads it back.
        public static void Mark(Player p, int kind, Vector3 target, Character follow = null, float late = 0f)
        {
            if (!p || ZNet.instance == null) return;
            var nview = p.GetComponent<ZNetView>();
            if (!nview || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();
            zdo.Set(KindHash, kind);
            zdo.Set(TimeHash, (long)(ZNet.instance.GetTimeSeconds() * 1000.0));
            zdo.Set(PointHash, target);
            zdo.Set(LateHash, Mathf.Max(0f, late));
            var fnv = follow ? follow.GetComponent<ZNetView>() : null;                      // the id rides along, and every client resolves its own
            zdo.Set(TargetHash, fnv && fnv.IsValid() ? fnv.GetZDO().m_uid : ZDOID.None);    // no creature to follow: cleared
        }

        /// The creature the shot follows, when it is loaded here and still alive; else null and
        /// the move runs where it was aimed.
        public static Character Followed(ZNetView nview)
        {
            if (!nview || !nview.IsValid() || ZNetScene.instance == null) return null;
            var zdo = nview.GetZDO();
            var id = zdo.GetZDOID(TargetHash);
            if (id.IsNone()) return null;
            var go = ZNetScene.instance.FindInstance(id);
            var c = go ? go.GetComponent<Character>() : null;
            return c && !c.IsDead() ? c : null;
        }

        /// Which move this player is throwing now (None between), with its age and the point it
        /// was thrown at — read from the shared ZDO, so it works on any client.
        public static int Current(ZNetView nview, out float age, out Vector3 target)
        {
            age = 0f; target = Vector3.zero;
            if (!nview || !nview.IsValid() || ZNet.instance == null) return None;
            var zdo = nview.GetZDO();
            if (zdo == null) return None;
            int kind = zdo.GetInt(KindHash, None);
            if (kind == None) return None;
            long stamp = zdo.GetLong(TimeHash, 0L);
            age = (float)(ZNet.instance.GetTimeSeconds() - stamp / 1000.0);
            float late = kind == Anchor ? Mathf.Max(0f, zdo.GetFloat(LateHash, 0f)) : 0f;   // only the anchor holds longer
            if (age < 0f || age > Duration(kind) + late) return None;
            if (late > 0f)
            {
                // the first 0.15 s of the move is stretched over the extra hold; after it, the move runs on as usual
                const float g = 0.15f;
                age = age < g + late ? age * g / (g + late) : age - late;
            }
            target = zdo.GetVec3(PointHash, Vector3.zero);
            return kind;
        }
    }
}
