using System.Collections.Generic;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Registry of the planted spears: the list other code reads, Add/Remove with per-kind caps, the
    // one-time first-plant message, and the per-frame jobs - Tick (fading spears whose weapon is no
    // longer held, the recall-button detonation and the throw-key queue) and FixedTick (starting the
    // queued throw).
    internal static class DraupnirSpears
    {
        private static readonly List<DraupnirSpear> s_spears = new List<DraupnirSpear>();

        internal static IReadOnlyList<DraupnirSpear> Spears => s_spears;

        // Each kind counts only against its own cap; when a cap is reached the oldest spears of that
        // kind fade out to make room.
        internal static void Add(DraupnirSpear spear)
        {
            if (!spear) return;
            Prune();
            if (spear.SpearKind == DraupnirSpearKind.Melee)
            {
                int cap = Draupnir.Cap(spear.Item) + SpartanBond.ExtraSpears(Player.m_localPlayer), n = 0;
                foreach (var s in s_spears) if (s.SpearKind == DraupnirSpearKind.Melee) n++;
                int i = 0;
                while (i < s_spears.Count && n >= cap)
                {
                    var oldest = s_spears[i];
                    if (oldest.SpearKind != DraupnirSpearKind.Melee) { i++; continue; }
                    oldest.BeginFade();
                    if (i < s_spears.Count && ReferenceEquals(s_spears[i], oldest)) s_spears.RemoveAt(i);
                    n--;
                }
            }
            else
            {
                int cap = 8 + Mathf.Max(1, Draupnir.SpearsAtFullLevel?.Value ?? 5), n = 0;
                foreach (var s in s_spears) if (s.SpearKind != DraupnirSpearKind.Melee) n++;
                int i = 0;
                while (i < s_spears.Count && n >= cap)
                {
                    var oldest = s_spears[i];
                    if (oldest.SpearKind == DraupnirSpearKind.Melee) { i++; continue; }
                    oldest.BeginFade();
                    if (i < s_spears.Count && ReferenceEquals(s_spears[i], oldest)) s_spears.RemoveAt(i);
                    n--;
                }
            }
            if (!s_spears.Contains(spear)) s_spears.Add(spear);
        }

        internal static void Remove(DraupnirSpear spear) => s_spears.Remove(spear);

        // Local player only, and once per ZNet instance: the first plant shows a centre message naming
        // the recall key.
        internal static void OnPlanted(DraupnirSpear spear)
        {
            if (!spear || spear.Owner != Player.m_localPlayer) return;
            if (!ReferenceEquals(s_toldIn, ZNet.instance)) { s_toldIn = ZNet.instance; s_toldOnce = false; }
            if (s_toldOnce) return;
            s_toldOnce = true;                             // set before showing, so a failure below is not retried
            try
            {
                string recall = SpecialKeys.KeyLabel((KeyCode)(Controls.RecallKey != null ? (int)Controls.RecallKey.Value : (int)KeyCode.H));
                string text = Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_drau_first_plant").Replace("{0}", recall);
                spear.Owner.Message(MessageHud.MessageType.Center, text, 0, null);
            }
            catch (System.Exception e) { Jotunn.Logger.LogDebug($"Draupnir first-plant message skipped: {e.Message}"); }
        }

        internal static int ArmedCount()
        {
            int n = 0;
            foreach (var s in s_spears) if (s && s.Armed) n++;
            return n;
        }

        // The item a humanoid has put away from its right hand (m_hiddenRightItem), bound once by
        // reflection; null if the field can't be found.
        private static AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> s_hiddenRight;
        private static bool s_hiddenBound;

        internal static ItemDrop.ItemData HiddenRightItem(Humanoid h)
        {
            if (!(bool)h) return null;
            if (!s_hiddenBound)
            {
                s_hiddenBound = true;
                try { s_hiddenRight = AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_hiddenRightItem"); }
                catch (System.Exception e) { Jotunn.Logger.LogWarning($"Draupnir: Humanoid.m_hiddenRightItem not found ({e.Message}); put away, its spears fade"); }
            }
            return s_hiddenRight?.Invoke(h);
        }

        // The player's Draupnir, whether it is in the right hand or put away.
        internal static ItemDrop.ItemData HeldDraupnir(Player p)
        {
            if (!(bool)p) return null;
            var right = ThrowAcc.RightItem(p);
            if (Draupnir.IsOurs(right)) return right;
            var hidden = HiddenRightItem(p);
            return Draupnir.IsOurs(hidden) ? hidden : null;
        }

        public static void Tick()
        {
            try
            {
                var p = Player.m_localPlayer;
                if (s_spears.Count > 0)
                {
                    Prune();
                    if (!p || p.IsDead() || p.IsTeleporting()) ClearAll(instant: true);
                    else
                    {
                        var right = ThrowAcc.RightItem(p);
                        var hidden = HiddenRightItem(p);
                        var inv = p.GetInventory();
                        for (int i = s_spears.Count - 1; i >= 0; i--)
                        {
                            if (i >= s_spears.Count) continue;
                            var sp = s_spears[i];
                            var item = sp.Item;
                            if (item == null || (!ReferenceEquals(item, right) && !ReferenceEquals(item, hidden)) || inv == null || !inv.ContainsItem(item))
                                sp.BeginFade();
                        }
                    }
                }
                if (!p) return;

                // Recall button with spears out: detonate the armed ones, unless a thrown weapon is away.
                if (s_spears.Count > 0 && (Controls.Pressed(Controls.RecallButton) || PadCombos.DetonatePressed()) && !ThrowController.IsAwayFor(p))
                {
                    var held = HeldDraupnir(p);
                    if (held != null && ArmedCount() > 0) DraupnirBlast.Detonate(p, held);
                }

                // Throw key pressed with our weapon equipped: queue the throw for FixedTick.
                var b = Controls.MjolnirThrowButton;
                if (b != null && ZInput.GetButtonDown(b.Name)
                    && p.GetCurrentWeapon() is { } cur && Draupnir.IsOurs(cur) && Controls.CanTakeInput(p))
                {
                    s_queuedItem = cur;
                    s_queuedUntil = Time.time + QueueSeconds;
                }
            }
            catch (System.Exception e) { if (!s_failedOnce) Jotunn.Logger.LogWarning($"Draupnir spears: {e}"); s_failedOnce = true; }
        }

        // Starts the queued throw through the weapon's secondary projectile attack, as long as the
        // queue hasn't expired and the same weapon is still equipped.
        public static void FixedTick()
        {
            if (s_queuedItem == null) return;
            var item = s_queuedItem;
            try
            {
                var p = Player.m_localPlayer;
                if (Time.time > s_queuedUntil || !p || p.GetCurrentWeapon() != item || !Controls.CanTakeInput(p))
                { s_queuedItem = null; return; }
                var sec = item.m_shared.m_secondaryAttack;
                if (sec == null || sec.m_attackType != Attack.AttackType.Projectile || !sec.m_attackProjectile
                    || !sec.m_attackProjectile.GetComponent<DraupnirSpear>())
                { s_queuedItem = null; return; }
                if (AttackStarter.TryStart(p, item, sec)) s_queuedItem = null;
            }
            catch (System.Exception e)
            {
                s_queuedItem = null;
                Jotunn.Logger.LogWarning($"Draupnir throw key: {e.Message}");
            }
        }

        // Empties the list; each spear is either destroyed at once ('instant') or left to fade.
        internal static void ClearAll(bool instant)
        {
            var snap = s_spears.ToArray();
            s_spears.Clear();
            foreach (var s in snap)
            {
                if (!s) continue;
                if (instant) s.DestroyNow();
                else s.BeginFade();
            }
        }

        private static void Prune()
        {
            for (int i = s_spears.Count - 1; i >= 0; i--)
                if (!s_spears[i] || !s_spears[i].Valid) s_spears.RemoveAt(i);
        }

        private const float QueueSeconds = 0.4f;
        // Added to the full-level spear count to give the cap for non-melee spears.
        private const int ExtraHeadroom = 8;
        private static ItemDrop.ItemData s_queuedItem;
        private static float s_queuedUntil;
        private static bool s_toldOnce;
        private static ZNet s_toldIn;
        private static bool s_failedOnce;
    }
}
