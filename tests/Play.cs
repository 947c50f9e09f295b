using System.IO;
using System.Reflection;
using OlympianArsenal.Example;
using UnityEngine;

namespace OlympianArsenal.Tests
{
    /// <summary>
    /// What a player does in the started game, for the job tests: each test starts the mod afresh
    /// through the example host, then acts through the game's own entry points.
    /// </summary>
    internal static class Play
    {
        public static Player Player;
        public static string Log = "";

        /// <summary>
        /// A fresh world with the mod loaded and the local player spawned; with
        /// <paramref name="withOtherMods"/>, the other mods' stand-ins load beside it.
        /// </summary>
        public static Player Start(bool withOtherMods = false)
        {
            // A fresh game: the clock has moved on past the cooldowns an earlier test started.
            EngineLoop.Reset();
            EngineLoop.Frame(120f);
            ForgetOncePerProcess();
            Log = StartTests.Run(out _, null, withOtherMods ? Path.Combine(System.AppContext.BaseDirectory, "othermods") : null);
            Player = Player.m_localPlayer;
            return Player;
        }

        /// <summary>
        /// A fresh game is a fresh process: what the mod registers once per process (flags
        /// s_registered; the effects it has looked up) is forgotten, since the last test's world,
        /// which held those objects, is gone; so are its once-made checks of other mods.
        /// </summary>
        public static void ForgetOncePerProcess()
        {
            foreach (System.Type t in typeof(OlympianArsenal.Plugin).Assembly.GetTypes())
                foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && (f.FieldType == typeof(bool) && f.Name == "s_registered" || System.Array.IndexOf(OtherModChecks, t.Name + "." + f.Name) >= 0))
                        f.SetValue(null, f.FieldType.IsValueType ? System.Activator.CreateInstance(f.FieldType) : null);
                    else if (t.Name == "Effects" && f.GetValue(null) is object cache && cache.GetType().GetMethod("Clear") is MethodInfo clear)
                        clear.Invoke(cache, null);
        }

        private static readonly string[] OtherModChecks =
        {
            "EpicLootNames.s_installed", "ThrowPatches.s_epicLoot", "ThrowPatches.s_isMagicBound", "ThrowPatches.s_isMagic",
            "FoldedStride.s_lookedForMods", "FoldedStride.s_impactful", "FoldedStride.s_epicLootHasEffect", "StandSpots.s_zen",
            "AzuVanityLevels.s_installed", "AzuVanityLevels.s_looksOn", "QuiverCompat.s_azuPreview", "BodyHiding.s_warnedForeign",
        };

        /// <summary>Puts <paramref name="prefab"/> at <paramref name="quality"/> into the bag; equips it when asked.</summary>
        public static ItemDrop.ItemData Give(string prefab, int quality = 1, bool equip = true, int stack = 1)
        {
            ItemDrop.ItemData item = Player.GetInventory().AddItem(prefab, stack, quality, 0, 0L, "");
            if (equip && item != null) Player.EquipItem(item);
            Frames(2);
            return item;
        }

        public static void Frames(int n = 1) => EngineLoop.Frames(n);

        /// <summary>Taps a key: pressed for one frame, then released.</summary>
        public static void Tap(KeyCode key, int framesAfter = 2)
        {
            Input.Press(key);
            Frames(1);
            Input.Release(key);
            Frames(framesAfter);
        }

        /// <summary>
        /// What the settings page does: sets the mod's one setting <paramref name="key"/> whose
        /// section names <paramref name="section"/>, then runs <paramref name="frames"/> frames.
        /// </summary>
        public static void Setting(string section, string key, object value, int frames = 1)
        {
            var cfg = BepInEx.Bootstrap.Chainloader.PluginInfos["com.olympianarsenal.valheim"].Instance.Config;
            System.Linq.Enumerable.Single(cfg, e => e.Key.Key == key && e.Key.Section.Contains(section)).Value.BoxedValue = value;
            Frames(frames);
        }

        /// <summary>
        /// An enemy creature at <paramref name="at"/>, as the game's prefabs make them: on the character
        /// layer, with a body, a net view, a stagger factor and, given a mass, a rigidbody.
        /// </summary>
        public static Character Creature(Vector3 at, float health = 1000f, string name = "Greydwarf", float stagger = 0f, float mass = 0f)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("character") };
            go.SetActive(false); // so Awake sees what is set here
            go.transform.position = at;
            go.AddComponent<ZNetView>();
            go.AddComponent<CapsuleCollider>().center = Vector3.up;
            if (mass > 0f) go.AddComponent<Rigidbody>().mass = mass;
            Character c = go.AddComponent<Character>();
            c.m_name = name;
            c.m_health = health;
            c.m_staggerDamageFactor = stagger;
            go.SetActive(true);
            Frames(1);
            return c;
        }

        public static readonly string[] RageSet = { "OLY_RageChest", "OLY_RageLegs", "OLY_RageHelmet", "OLY_RageCloak" };
        public static readonly string[] ThorSet = { "OLY_ThorChest", "OLY_ThorLegs", "OLY_ThorHood", "OLY_ThorCloak" };

        /// <summary>Wears each piece of <paramref name="set"/> at <paramref name="quality"/>.</summary>
        public static void Wear(string[] set, int quality = 1)
        {
            foreach (string piece in set) Give(piece, quality);
        }

        /// <summary>Types a cheat into the game's console, with devcommands turned on first if need be; returns what it printed.</summary>
        public static string Cheat(string line)
        {
            string said = Console(line);
            if (!said.Contains("Cheats are not enabled")) return said;
            Console("devcommands");
            return Console(line);
        }

        /// <summary>Types a line into the game's console; returns what it printed.</summary>
        public static string Console(string line)
        {
            int before = global::Console.instance.m_chatBuffer.Count;
            TextWriter was = System.Console.Out;
            System.Console.SetOut(TextWriter.Null);
            try
            {
                global::Console.instance.TryRunCommand(line);
                Frames(2);
            }
            finally { System.Console.SetOut(was); }
            var lines = global::Console.instance.m_chatBuffer;
            return string.Join("\n", lines.GetRange(before, lines.Count - before));
        }
    }
}
