/*
 * Keeps a per-bow map from bow prefab to arrow prefab in the local player's custom data, stored as
 * "bow=arrow" pairs joined by semicolons. Remember writes a pair when an arrow is picked on the
 * active quiver while an arrow-shooting weapon is held. Tick, run each frame, notices when the
 * held bow changes and moves the worn box's selection to the slot holding that bow's remembered
 * arrow. Load re-parses the stored text on every call, so the custom data is the only lasting
 * state, and s_lastBow only carries the held bow from one frame to the next.
 */
using UnityEngine;
namespace OlympianArsenal.Runtime
{
    // Item 8 (part 1): one shot quiver still shoots whatever stack is selected,
    // so a switch made for the yew Archer bow rides over to the Talon Bow.
    // Each bow now remembers the arrow last picked WITH that bow, on the worn
    // quiver only: a read-only box plants and restores nothing.
    internal static class QuiverBowMemory
    {
        private const string Key = "oly_quiver_bow_arrows";
        /// <summary>
        /// Last bow prefab Tick saw; reset to null for a missing or read-only box, so taking the
        /// same bow back after that counts as a change and restores again.
        /// </summary>
        private static string s_lastBow;

        // Off: nothing remembered, nothing restored (still one shot quiver).
        private static bool On => QuiverCfg.BowMemory == null || QuiverCfg.BowMemory.Value;

        // The prefab of the weapon in hand when it shoots arrows, else null.
        private static string BowInHands(Player me)
        {
            var w = (bool)me ? me.GetCurrentWeapon() : null;
            // Only a weapon whose ammo type is the arrow type counts; any other weapon, or none,
            // gives null.
            return w?.m_shared != null && w.m_shared.m_ammoType == "$ammo_arrows"
                ? QuiverStore.Box.PrefabOf(w)
                : null;
        }

        // Every frame, on the client, for the worn box. When the held bow changes,
        // restore that bow's remembered arrow, if it is still loaded and not already shot.
        internal static void Tick(Player me, QuiverStore.Box box)
        {
            if (box == null || box.ReadOnly) { s_lastBow = null; return; }
            var bow = BowInHands(me);
            // Restores only on a change of held bow, so a pick made while the same bow stays in
            // hand is not undone on the next frame.
            if (bow == s_lastBow) return;
            s_lastBow = bow;
            // The held bow is recorded even when memory is off or nothing is held, so turning the
            // setting on restores only at the next real change.
            if (bow == null || !On) return;
            if (!Load(me).TryGetValue(bow, out var prefab)) return;
            int hit = -1;
            // Takes the first slot holding the remembered arrow prefab with at least one arrow;
            // empty stacks are skipped, so the dial never lands on a spent slot.
            for (int i = 0; i < box.Width; i++)
            {
                var it = box.At(i);
                if (it != null && it.m_stack > 0 && QuiverStore.Box.PrefabOf(it) == prefab) { hit = i; break; }
            }
            // Nothing to do when the arrow is gone or its slot is already the one being shot.
            if (hit < 0 || hit == box.ShootSlot()) return;
            // The metadata is saved right after the selection so the restored choice persists with
            // the box.
            box.Sel = hit; box.SaveMeta();
            QuiverAmmo.Say("$oly_quiver_now", box.At(hit));
        }

        // The player just chose an arrow on the worn quiver with a bow in hand:
        // planted on the client, stored in the player's custom data.
        internal static void Remember(QuiverStore.Box box)
        {
            var me = Player.m_localPlayer;
            // Only a pick on the worn quiver, the one QuiverAmmo.Active points to, is remembered.
            if (!(bool)me || box == null || !ReferenceEquals(box, QuiverAmmo.Active) || !On) return;
            var bow = BowInHands(me);
            var arrow = QuiverStore.Box.PrefabOf(box.Current(false));
            if (bow == null || arrow == null) return;
            var map = Load(me);
            // An unchanged pair skips rewriting the custom data.
            if (map.TryGetValue(bow, out var had) && had == arrow) return;
            map[bow] = arrow;
            var parts = new System.Collections.Generic.List<string>();
            foreach (var kv in map) parts.Add(kv.Key + "=" + kv.Value);
            // The whole map is written back each time, e.g. {A=X, B=Y} becomes "A=X;B=Y".
            me.m_customData[Key] = string.Join(";", parts.ToArray());
        }

        private static System.Collections.Generic.Dictionary<string, string> Load(Player me)
        {
            var map = new System.Collections.Generic.Dictionary<string, string>();
            if (!(bool)me || me.m_customData == null || !me.m_customData.TryGetValue(Key, out var s) || string.IsNullOrEmpty(s)) return map;
            foreach (var part in s.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // Parts with no '=', a leading '=' or nothing after the '=' are dropped; a later
                // duplicate bow overrides an earlier one.
                if (eq > 0 && eq < part.Length - 1) map[part.Substring(0, eq)] = part.Substring(eq + 1);
            }
            return map;
        }
    }
}
