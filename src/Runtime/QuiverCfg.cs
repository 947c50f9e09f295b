/*
 * Declares the Runic Quiver settings and turns the three per-level list settings into int tables
 * indexed by quality level 1 to 4. Each table is parsed once into a cache on first lookup, and its
 * SettingChanged hook drops the cache so the next lookup re-parses the new text. A lookup before
 * BindConfig reads a null entry and gets the defaults. Other runtime classes read the boolean, int
 * and key entries directly; only the level tables go through the lookup methods here.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Runic Quiver numbers, per quality level in tables (parsed on first use, re-read
    // when the setting changes). The per-level numbers are synced; the rest is local.
    internal static class QuiverCfg
    {
        /// <summary>
        /// Section shared by all quiver entries except the two keys, which go under "Controls".
        /// </summary>
        private const string S = "Runic Quiver";
        /// <summary>
        /// Defaults for levels 1 to 4, matching the default strings bound below; they also fill any
        /// position the setting text leaves out or gets wrong.
        /// </summary>
        private static readonly int[] DefTypes = { 1, 2, 3, 4 };
        private static readonly int[] DefWeight = { 100, 75, 50, 50 };
        private static readonly int[] DefBows = { 2, 3, 4, 5 };

        /// <summary>
        /// Synced entries holding per-level lists; read through TypesAt, WeightAt and BowsAt rather
        /// than directly.
        /// </summary>
        internal static ConfigEntry<string> Types, Weight, Bows;
        // "Pickup fills empty slots": when off, a never-seen arrow type only goes into a
        // quiver that already holds that type (or has the type locked to it).
        internal static ConfigEntry<bool> PickupEmpty;

        // The out-of-arrows message.
        // "Low-arrow warning at": when the stack you shoot hits this many, a short
        // message shows once and the Olympian HUD count turns red (0 = no warning).
        internal static ConfigEntry<bool> LowMessage, OutMessage;
        /// <summary>
        /// Bound with an accepted range of 0 to 100.
        /// </summary>
        internal static ConfigEntry<int> LowAt;

        // The quiver as its own window (the worn quiver), next to the open bag.
        internal static ConfigEntry<KeyCode> WindowKey;
        internal static ConfigEntry<KeyCode> SwitchKey; // shifts the worn quiver's dial one notch

        // Controller (Q4): opening the vanilla inventory (no chest) shows the worn quiver
        // beside the bag; the left stick (or the d-pad) steps from the slots down onto it.
        // X on a slot picks the arrow; RT + X toggles the slot's lock (same meaning as LMB).
        // "Each bow remembers its arrow": planting one bow's arrow does not move the
        // dial for the other bow forever: each bow type remembers its own arrow.
        internal static ConfigEntry<bool> BowMemory;
        /// <summary>
        /// Whether the worn quiver shows beside the bag when the inventory opens on a controller.
        /// </summary>
        internal static ConfigEntry<bool> PadShow;
        // The sound when the Talon Bow's quiver runes wake.
        internal static ConfigEntry<bool> RuneSound;

        // The click when an arrow is switched by hand (switch key, controller);
        // yours alone, like RuneSound.
        internal static ConfigEntry<bool> SwitchSound;

        /// <summary>
        /// The three level tables go through Cfg.Synced and everything else through Cfg.Local; the
        /// hooks at the end tie each table's cache to its entry.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            Types = Cfg.Synced(cfg, S, "Arrow types per level", "1, 2, 3, 4",
                "How many arrow types (slots, one stack of 100 each) the quiver holds at level 1, 2, 3, 4.");
            Weight = Cfg.Synced(cfg, S, "Arrow weight inside per level (%)", "100, 75, 50, 50",
                "How much the arrows inside the quiver weigh at level 1, 2, 3, 4 (100 = full weight, 50 = half).");
            Bows = Cfg.Synced(cfg, S, "Bows skill per level", "2, 3, 4, 5",
                "Bows skill the worn quiver adds at level 1, 2, 3, 4.");
            PickupEmpty = Cfg.Local(cfg, S, "Pickup fills empty slots", false,
                "Off: arrows you pick up or craft only go into the quiver when that type is already inside (or a slot is locked to it), so a stray stack never takes your last free slot. On: they also fill empty slots.");
            LowAt = Cfg.Local(cfg, S, "Low-arrow warning at", 10,
                "When the stack you shoot gets down to this many: the low-arrow message, and the count in the Olympian HUD turns red (0 = neither).",
                new AcceptableValueRange<int>(0, 100));
            LowMessage = Cfg.Local(cfg, S, "Low-arrow message", true,
                "A short message once, when the stack you shoot gets down to the \"Low-arrow warning at\" number.");
            OutMessage = Cfg.Local(cfg, S, "Out-of-arrows message", true,
                "A short message when the stack you shoot runs out: \"Out of Wood Arrows, switching to Flinthead Arrows\", or \"Out of Wood Arrows\" when nothing is left in the quiver.");
            BowMemory = Cfg.Local(cfg, S, "Each bow remembers its arrow", true,
                "On: the arrow you pick (switch key, controller, or the quiver window) with a bow in your hands is remembered for that kind of bow. Taking that kind of bow in your hands again shoots the remembered arrow, as long as it is still in the quiver. Off: the quiver keeps shooting the same stack whatever bow you hold.");
            RuneSound = Cfg.Local(cfg, S, "Rune sound", true,
                "The sound of the quiver's runes waking when you take the Talon Bow in your hands. Off: you don't hear it (from your own quiver or anyone else's).");
            SwitchSound = Cfg.Local(cfg, S, "Arrow switch sound", true,
                "The short sound when an arrow is switched by hand (switch key, controller). Off: you don't hear it (from your own quiver or anyone else's).");
            PadShow = Cfg.Local(cfg, S, "Show with the inventory (controller)", true,
                "On a controller: opening the inventory (without a chest) shows your worn Runic Quiver next to the bag, where a chest would be. Move down to it with the left stick (or the d-pad). X on a slot picks the arrow the bow shoots, RT + X locks or unlocks the slot.");
            WindowKey = Cfg.Local(cfg, "Controls", "Quiver window key (with Alt)", KeyCode.Q,
                "With the inventory open, Alt + this key opens your Runic Quiver next to the bag (the worn one, or the first in your bag). Alt+Q never switches auto-run on. Any key or mouse button (Mouse2 = middle click; the side buttons: Mouse3 = Forward, Mouse4 = Back); None turns it off. On a controller see \"Controller combos\". A change works at once (the easy way: Esc > Olympian Arsenal).");
            SwitchKey = Cfg.Local(cfg, "Controls", "Quiver arrow switch key", KeyCode.Y,
                "Switches the arrow the bow shoots to the next stack in the worn Runic Quiver, round and round. On a controller: with a bow drawn, hold Block and tap X (LT + X on Valheim's default layout). Any key or mouse button (Mouse2 = middle click; the side buttons: Mouse3 = Forward, Mouse4 = Back); None turns it off. On a controller see \"Controller combos\". A change works at once (the easy way: Esc > Olympian Arsenal).");
            // Only the cache is cleared here; the next TypesAt, WeightAt or BowsAt call rebuilds
            // it from the new text.
            Types.SettingChanged += (_, __) => s_types = null;
            Weight.SettingChanged += (_, __) => s_weight = null;
            Bows.SettingChanged += (_, __) => s_bows = null;
        }

        /// <summary>
        /// Parsed tables, null until first use or after their setting changes.
        /// </summary>
        private static int[] s_types, s_weight, s_bows;

        internal static int TypesAt(int q)
        {
            // Levels outside 1 to 4 clamp, e.g. q = 0 reads level 1 and q = 7 reads level 4.
            return At(ref s_types, Types, DefTypes, q);
        }
        internal static float WeightAt(int q)
        {
            // The percentage is clamped to 0..100 and made a fraction: "75" gives 0.75, "150"
            // gives 1.0, "-5" gives 0.
            return Mathf.Clamp(At(ref s_weight, Weight, DefWeight, q), 0, 100) / 100f;
        }
        internal static int BowsAt(int q)
        {
            return At(ref s_bows, Bows, DefBows, q);
        }
        private static int At(ref int[] cache, ConfigEntry<string> e, int[] def, int q)
        {
            if (cache == null) cache = Parse(e?.Value, def);
            // The clamp keeps the index in 0..3, the size of every table.
            return cache[Mathf.Clamp(q, 1, 4) - 1];
        }

        private static int[] Parse(string s, int[] def)
        {
            // Cloned so parsed values never overwrite the shared default arrays.
            var a = (int[])def.Clone();
            if (string.IsNullOrEmpty(s)) return a;
            // Commas, semicolons and spaces all split and empty pieces are dropped, so "1, 2, 3,
            // 4", "1;2;3;4" and "1 2 3 4" read the same.
            var bits = s.Split(new[] { ',', ';', ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < a.Length && i < bits.Length; i++)
                if (int.TryParse(bits[i], out int v)) a[i] = v;
            return a;
        }
    }
}
