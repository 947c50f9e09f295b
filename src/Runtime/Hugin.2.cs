/*
 * Shows the raven's help texts for this mod's items when a character first crafts one, or upgrades
 * it to a level that has its own text. A Harmony prefix on the game's crafting step records which
 * item is being made, at what level, and how many of that item the inventory already holds at that
 * level. The postfix counts again; only a rise counts as a craft. Due then flags the text as owed
 * on the player's tutorial list and Queue hands it to the raven. A spawn postfix re-queues every
 * owed text that has not been read, so flags set in one session are honoured in the next.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// Hugin's log. The first time you craft each of our items, and when an upgrade
// wakes something new, Hugin the raven flies in and tells you what it does: what
// its keys are, what the runic specials and the set ability do. Game texts the
// Raven plays and the inventory keeps afterwards, "raven-texts".
//
//   What was read and what is still owed is kept with HaveSeenTutorial, in the
//   character file the game keeps.
internal static class Hugin
{
    // What a character has read ("oly_hugin_chaos_2").
    private const string SeenPrefix = "oly_hugin_";

    // What Hugin still owes you.
    private const string DuePrefix = "oly_hugin_due_";

    /// <summary>
    /// Both entries stay null until BindConfig runs. The checks use property patterns, so a null On
    /// reads as off and a null UpgradeOn reads as on.
    /// </summary>
    internal static ConfigEntry<bool> On;       // first-craft texts
    internal static ConfigEntry<bool> UpgradeOn; // what each upgrade adds, on screen and in Hugin

    // Items that have upgrades, and the number UnlockTooltips reads their upgrades by.
    private static readonly Dictionary<string, int> s_weapons = new()
    {
        { "olympus",  1 },
        { "chaos",    2 },
        { "leviathan", 4 },
        { "mjolnir",  3 },
        { "draupnir", 14 },
        { "talon",    15 },
        { "shield",   9 },
        { "pick",     8 },
        { "nemean",   22 }
    };

    // Prefab name to text id; the pieces of a set share one.
    private static readonly Dictionary<string, string> s_ids = new()
    {
        { "OLY_BladeOfOlympus", "olympus" },
        { "OLY_BladesOfChaos", "chaos" },
        { "OLY_LeviathanAxe", "leviathan" },
        { "OLY_Mjolnir", "mjolnir" },
        { "OLY_Draupnir", "draupnir" },
        { "OLY_TalonBow", "talon" },
        { "OLY_GuardianShield", "shield" },
        { "OLY_HuldraPick", "pick" },
        { "OLY_NemeanCestus", "nemean" },

        { "OLY_ValkyrieChest", "valkyrie" },
        { "OLY_ValkyrieLegs", "valkyrie" },
        { "OLY_ValkyrieHelmet", "valkyrie" },

        { "OLY_RageChest", "rage" },
        { "OLY_RageLegs", "rage" },
        { "OLY_RageHelmet", "rage" },
        { "OLY_RageCloak", "ragecloak" },

        { "OLY_ThorChest", "thor" },
        { "OLY_ThorLegs", "thor" },
        { "OLY_ThorHood", "thor" },
        { "OLY_ThorCloak", "thorcloak" }
    };

    /// <summary>
    /// Labels of failures that have already been logged; WarnOnce uses it so each label warns a
    /// single time.
    /// </summary>
    private static readonly HashSet<string> s_warned;

    static Hugin()
    {
        s_warned = new HashSet<string>();
    }

    // The English. Has() checks tokens against these keys.
    public static readonly Dictionary<string, string> English = new()
    {
        { "oly_hugin_nokey", "(no key set)" },
        { "oly_hugin_levelup", "{0} level {1}: {2}" },

        { "oly_hugin_olympus_topic", "Blade of Olympus" },
        { "oly_hugin_olympus", "A god-forged greatsword. Its strikes leap to nearby foes as chain lightning, and its secondary attack, Divine Reckoning, smites the ground. Upgrade it, and I will return when its runes wake." },
        { "oly_hugin_olympus_2_topic", "Blade of Olympus: Judgment" },
        { "oly_hugin_olympus_2", "Hold {S1} through the wind-up: sky bolts strike the enemies around you and stagger them. Let go early and it fizzles for free." },
        { "oly_hugin_olympus_4_topic", "Blade of Olympus: Lightning dash" },
        { "oly_hugin_olympus_4", "Press {S2} to dash along your view straight through your foes: each is struck by chain lightning, staggered and flung aside." },

        { "oly_hugin_chaos_topic", "Blades of Chaos" },
        { "oly_hugin_chaos", "Chained blades that strike from afar and set foes ablaze. Upgrades make the flames hotter, then wake ember bursts and a cyclone of blades. I will return when their runes wake." },
        { "oly_hugin_chaos_2_topic", "Blades of Chaos: Plume of Prometheus" },
        { "oly_hugin_chaos_2", "Press {S1}: the blades flip to a reverse grip for a two-handed plunge, and a ring of fire burns and throws back the enemies around you." },
        { "oly_hugin_chaos_4_topic", "Blades of Chaos: Chain grab" },
        { "oly_hugin_chaos_4", "Press {S2} and a blade flies out on its chain: tap to yank a smaller enemy to you, hold to fly to it. Big ones and bosses always pull you in. With no enemy, hold to hook the ground or a wall." },

        { "oly_hugin_leviathan_topic", "Leviathan Axe" },
        { "oly_hugin_leviathan", "Your secondary attack throws it and freezes what it hits; {RECALL} calls it back, cutting through everything on the way. I will return when its runes wake." },
        { "oly_hugin_leviathan_2_topic", "Leviathan Axe: Hel's Touch" },
        { "oly_hugin_leviathan_2", "Press {S1} to plant the axe: a ring of frost hurts, slows and staggers the enemies around you and leaves them one hit from freezing." },
        { "oly_hugin_leviathan_4_topic", "Leviathan Axe: Glacial Rake" },
        { "oly_hugin_leviathan_4", "Press {S2} for a heavy chop that sends ice spikes racing ahead: enemies already carrying ice freeze at once, the rest get two hits of ice." },

        { "oly_hugin_mjolnir_topic", "Mjolnir" },
        { "oly_hugin_mjolnir", "Your secondary attack is the Shockwave. With Mjolnir drawn, {THROW} throws it and {RECALL} brings it back; from level 3, {THROW} while it flies pulls you to it. It never harms what was built. I will return when its runes wake." },
        { "oly_hugin_mjolnir_2_topic", "Mjolnir: Gale" },
        { "oly_hugin_mjolnir_2", "Press {S1}: a blast of wind shoves every enemy around you away. No damage, just room to breathe." },
        { "oly_hugin_mjolnir_4_topic", "Mjolnir: Eye of the Storm" },
        { "oly_hugin_mjolnir_4", "Press {S2} to throw Mjolnir and stop it in mid-air as a storm: the wind drags enemies in, lightning arcs to them, then a thunderclap blows them away. With the hammer already thrown, the key turns it into the storm where it is." },

        { "oly_hugin_draupnir_topic", "Draupnir Spear" },
        { "oly_hugin_draupnir", "Throw it ({THROW} or your secondary attack): a copy flies out of the ring while the spear stays in your hand. The copy sticks and glows; {RECALL} sets every copy off. I will return when its runes wake." },
        { "oly_hugin_draupnir_2_topic", "Draupnir Spear: Splitting Throw" },
        { "oly_hugin_draupnir_2", "Press {S1}: one throw splits into three spears in a fan, each hitting like a throw. The middle one stays planted for {RECALL} to set off." },
        { "oly_hugin_draupnir_4_topic", "Draupnir Spear: Ninth Night" },
        { "oly_hugin_draupnir_4", "Press {S2}: a rain of spears falls in a ring around the point you aim at. Each stays planted where it lands and goes off with your next {RECALL}." },

        { "oly_hugin_talon_topic", "Talon Bow" },
        { "oly_hugin_talon", "It shoots any arrow, quietly, and never breaks. I will return when its runes wake." },
        { "oly_hugin_talon_2_topic", "Talon Bow: Talon Volley" },
        { "oly_hugin_talon_2", "Press {S1}: conjured blue arrows fly out in a fan, each hitting for the bow's damage. It needs no arrow." },
        { "oly_hugin_talon_3_topic", "Talon Bow: Marking shot" },
        { "oly_hugin_talon_3", "Your secondary attack now fires a quick blue arrow that marks the creature it hits: a red X floats above it for every player, and everyone's hits on it do more damage." },
        { "oly_hugin_talon_4_topic", "Talon Bow: Spirit Hawk" },
        { "oly_hugin_talon_4", "Press {S2}: a hawk of blue light strikes the creatures around you again and again, marked ones first, and staggers them hard. It needs no arrow." },

        { "oly_hugin_nemean_topic", "Nemean Cestus" },
        { "oly_hugin_nemean", "Lion-headed gauntlets. Every second punch shoots a lion head out on its chain. Your secondary attack is the Charging punch: you dash forward behind your fists into one big hit. Block with them for less stamina, and every hit you block is answered with a chain punch back. Raise your block just as a blow lands, and both lion heads strike back at once. I will return when their runes wake." },
        { "oly_hugin_nemean_2_topic", "Nemean Cestus: Lion's Rebound" },
        { "oly_hugin_nemean_2", "Press {S1} up close: a lion head bites the enemy and stuns it while the recoil throws you back, the other head strikes it as you fly, then the first rips free. Your Charging punch is ready at once to charge straight back in, and it now goes further and hits harder." },
        { "oly_hugin_nemean_3_topic", "Nemean Cestus: Chain anchor and Lion's might" },
        { "oly_hugin_nemean_3", "With the Cestus drawn, press {THROW}: a lion head flies to the ground, rock, tree or wall you aim at, bites in, and the chain pulls you there.\n\nThe lion's might wakes too: your punches now ignore a monster's resistance to blunt. Seekers, Trolls, Lox and Abominations, which shrug off a big share of a normal blow, take your full damage and stagger like any other. Seekers alone take twice what they did before. And while you charge, no hit can stagger you or push you back." },
        { "oly_hugin_nemean_4_topic", "Nemean Cestus: Lion smash" },
        { "oly_hugin_nemean_4", "Press {S2}: both lion heads fly up on their chains and slam down on the nearest enemy in front of you, hurting and throwing back everything where they land. Your Charging punch now scoops up smaller enemies and carries them along, and ends in a chain lash to both sides. And no block can stop your punches any more: an enemy that blocks them is staggered harder." },

        { "oly_hugin_shield_topic", "Guardian Shield" },
        { "oly_hugin_shield", "It rests folded on your forearm and snaps open when you block. Weaker for holding a block, made for parrying. Upgrades let you walk freely while it is folded, then make a clean parry strike back." },

        { "oly_hugin_pick_topic", "Huldra Pick" },
        { "oly_hugin_pick", "A pickaxe that grows with you: every upgrade breaks harder rock, from copper and tin up to flametal. Work a Wishbone into it at level 3 and its runes pulse when silver is buried near." },

        { "oly_hugin_valkyrie_topic", "Valkyrie armor" },
        { "oly_hugin_valkyrie", "Wear all three Valkyrie pieces for the Valkyrie's Blessing: softer falls, stronger parries, stamina back on every parry and faster stamina. It grows with your lowest piece." },

        { "oly_hugin_rage_topic", "Black Bear armor" },
        { "oly_hugin_rage", "Wear the whole set, pelt included, to build Rage as you fight. With half a bar or more, press {SET} for Spartan Rage: more damage dealt, less taken. It grows with your lowest piece." },

        { "oly_hugin_ragecloak_topic", "Black Bear Pelt" },
        { "oly_hugin_ragecloak", "A whole bear pelt, the Black Bear set's fourth piece: it keeps the cold away, and running and jumping cost a little less stamina." },

        { "oly_hugin_thor_topic", "Thor armor" },
        { "oly_hugin_thor", "Wear tunic, legwraps, hood and cloak to fill Thor's bar by fighting and parrying. Full: press {SET} for Power of Thor (sky bolts on your hits). The set also keeps you dry, resists frost and lightning, and makes hammer swings cheaper. With Mjolnir, the bond grows with the set." },

        { "oly_hugin_thorcloak_topic", "Thunderer's Cloak" },
        { "oly_hugin_thorcloak", "A hide cloak with a Mjolnir pendant, the Thor set's fourth piece: it resists lightning, and blocking costs a little less stamina." }
    };

    /// <summary>
    /// Binds the two switches under the "Hugin" section; this must run before the patches read On
    /// and UpgradeOn as the player set them.
    /// </summary>
    public static void BindConfig(ConfigFile cfg)
    {
        On = Cfg.Local(cfg, "Hugin", "Hugin on first craft", true, "The first time you craft one of our items, Hugin the raven lands and tells you what it does (keys, specials, set ability). Once per item per character; the text stays in the raven-texts tab of your inventory. Also off when the game's own Tutorials setting is off.");
        UpgradeOn = Cfg.Local(cfg, "Hugin", "Hugin on upgrades", true, "Upgrading one of our items shows what the new level brings as a line on screen, and Hugin lands again when it wakes a new runic attack. Once per level per character.");
    }

    // Marks the text as owed and queues it, unless it was already read.
    private static void Due(Player p, string id)
    {
        // Once the read flag exists, the owed flag is never set again, so re-crafting or
        // re-upgrading an item stays silent.
        if (p.HaveSeenTutorial(SeenPrefix + id))
            return;
        // The owed flag is stored before queueing, so an unread text survives a logout and
        // SpawnPatch can offer it again.
        p.SetSeenTutorial(DuePrefix + id);
        Queue(id);
    }

    // A craft that raised the item's own upgrade number.
    private static void Upgraded(Player p, string id, ItemDrop.ItemData.SharedData shared, int level)
    {
        // Only an entry explicitly set to false stops this; a null entry lets both the on-screen
        // line and the milestone text through.
        if (UpgradeOn is { Value: false })
            return;
        if (s_weapons.TryGetValue(id, out int unlock))
        {
            // The number from s_weapons is passed with the new level; whatever names come back are
            // joined with commas into the {2} slot of the level-up line.
            var added = UnlockTooltips.NewAt(unlock, level);
            if (added.Count > 0)
                p.Message(MessageHud.MessageType.Center, T("$oly_hugin_levelup").Replace("{0}", T(shared.m_name)).Replace("{1}", level.ToString()).Replace("{2}", string.Join(", ", added)), 0, null);
        }

        // Milestone ids are the text id, an underscore and the level: upgrading the Blades of
        // Chaos to level 2 gives "chaos_2", which has a text and becomes due. The shield at level
        // 2 gives "shield_2", which has none, so only the screen line appears.
        string story = id + "_" + level;
        if (Has("$oly_hugin_" + story))
            Due(p, story);
    }

    // The milestone ids a character can owe: the first-crafts, then every level the
    // texts were written for. Only ids that have a text, so Hugin is never summoned
    // for something she has nothing to say about.
    private static IEnumerable<string> AllTextIds()
    {
        // Set pieces share one id, so the HashSet removes duplicates: "valkyrie" is mapped three
        // times but yields once.
        foreach (string id in new HashSet<string>(s_ids.Values))
        {
            yield return id;
            // Only levels 2 to 4 are tried. Levels without a text are skipped, which gives the
            // talon 2, 3 and 4 but the olympus only 2 and 4.
            for (int level = 2; level <= 4; level++)
            {
                if (Has("$oly_hugin_" + id + "_" + level))
                    yield return id + "_" + level;
            }
        }
    }

    // Whether there is an English text for this token.
    private static bool Has(string token) => English.ContainsKey(token.Substring(1));

    // Hands the text to the raven, spawning one first if none exists yet.
    internal static void Queue(string id)
    {
        Tutorial tutorials = Tutorial.instance;
        // With no tutorial object there is no raven to speak through, so the text is not shown.
        // Any owed flag set by Due stays in place for the next spawn.
        if (!tutorials)
            return;
        // The raven is spawned from the tutorial's own prefab only when none exists yet, so
        // queueing several texts in a row does not stack up birds.
        if (!Raven.IsInstantiated() && tutorials.m_ravenPrefab)
            UnityEngine.Object.Instantiate(tutorials.m_ravenPrefab, Vector3.zero, Quaternion.identity);

        var topic = T("$oly_hugin_" + id + "_topic");

        // A milestone text carries the story behind it: earlier levels that were due
        // but not yet read come first and are marked read. A level that was never
        // due stays unsaid.
        string point = Text(id);
        // Milestone ids end in "_level"; ids such as "chaos" or "ragecloak" have no underscore, so
        // cut is -1 and the back-story step is skipped.
        int cut = id.LastIndexOf('_');
        Player p = Player.m_localPlayer;
        if (p && cut > 0 && int.TryParse(id.Substring(cut + 1), out int level))
        {
            string item = id.Substring(0, cut);
            // The loop runs downwards and each earlier text is put in front, so the result reads
            // in level order. For "nemean_4", level 3 is prepended first and then level 2 before
            // it, giving 2, 3, 4.
            for (int l = level - 1; l >= 2; l--)
            {
                string story = item + "_" + l;
                // A level is only told here if it has a text, was flagged owed, and is still
                // unread. A level the player skipped past without it ever becoming due is left
                // out.
                if (!Has("$oly_hugin_" + story) || !p.HaveSeenTutorial(DuePrefix + story) || p.HaveSeenTutorial(SeenPrefix + story))
                    continue;
                point = Text(story) + "\n\n" + point;
                // An earlier level told inside a later text is marked read here, so SpawnPatch
                // will not queue it again on its own.
                p.SetSeenTutorial(SeenPrefix + story);
            }
        }

        // The raven's key is the same SeenPrefix name that Due and SpawnPatch test for "already
        // read"; the topic is passed as both title and label.
        Raven.AddTempText(SeenPrefix + id, topic, point, topic);
    }

    // The text with the current keys filled in; an unset key reads as no key set.
    internal static string Text(string id)
    {
        // The text is translated first and the key names are filled in afterwards. A translated
        // text therefore still needs the literal {THROW}, {RECALL}, {S1}, {S2} and {SET}
        // placeholders to get keys.
        return T("$oly_hugin_" + id)
            .Replace("{THROW}", Key(Controls.MjolnirThrowKey))
            .Replace("{RECALL}", Key(Controls.RecallKey))
            .Replace("{S1}", Key(SpecialKeys.Key(1)))
            .Replace("{S2}", Key(SpecialKeys.Key(2)))
            .Replace("{SET}", Key(Controls.RageKey));
    }

    private static string Key(ConfigEntry<KeyCode> k)
    {
        // A missing entry, or a key that renders as an empty string, falls back to the translated
        // "(no key set)" text.
        string key = k != null ? TipLines.Key(k.Value) : "";
        // The orange colour tag is Unity rich text, so the key stands out within the raven's
        // paragraph.
        return "<color=orange>" + (key.Length > 0 ? key : T("$oly_hugin_nokey")) + "</color>";
    }

    // The player's own language.
    private static string T(string token) => LocalizationManager.Instance.TryTranslate(token);

    private static void WarnOnce(string what, Exception e)
    {
        // HashSet.Add returns false for a label already present, so repeated failures log nothing
        // more. Both crafting hooks share the label "the craft check", so one warning covers
        // either.
        if (s_warned.Add(what))
            Jotunn.Logger.LogWarning($"Hugin: {what} failed (logged once; no raven): {e.Message}");
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    private static class CraftPatch
    {
        // Before the game reads it: the recipe and the item being upgraded. What
        // counted as one of ours then, and how many, is what the craft is checked
        // against after.
        private static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
        /// <summary>
        /// Private InventoryGui fields are read by name through Harmony field refs. The prefix uses
        /// them to see the recipe, and the item being upgraded, before the game acts on them.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_upgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

        private static void Prefix(InventoryGui __instance, Player player, out string __state)
        {
            __state = null;
            try
            {
                // Both switches off, a missing player, or a player other than the local one all
                // leave __state null, which makes the postfix return at once.
                if ((On is not { Value: true } && UpgradeOn is { Value: false }) || !player || player != Player.m_localPlayer)
                    return;
                Recipe recipe = s_recipe(__instance);
                if (!recipe || !recipe.m_item)
                    return;

                string id = recipe.m_item.gameObject.name;
                // Only prefabs listed in s_ids count; crafting anything else leaves __state null.
                if (!s_ids.TryGetValue(id, out var me))
                    return;

                ItemDrop.ItemData upgrading = s_upgrade(__instance);
                // An upgrade targets the next quality, so a level 1 item being upgraded gives
                // level 2. A fresh craft is level 1.
                int level = upgrading != null ? upgrading.m_quality + 1 : 1;
                // The state travels as one string such as "chaos|2|0": the text id, the target
                // level, and how many of that item sat in the inventory at that level beforehand.
                __state = me + "|" + level + "|" + CountAt(player, recipe.m_item.m_itemData.m_shared.m_name, level);
            }
            catch (Exception e) { WarnOnce("the craft check", e); }
        }

        private static void Postfix(InventoryGui __instance, Player player, string __state)
        {
            if (__state == null)
                return;
            try
            {
                string[] fields = __state.Split('|');
                // The recipe is read again after crafting, and its shared item name is what the
                // second count uses.
                Recipe recipe = s_recipe(__instance);
                if (!recipe || !recipe.m_item)
                    return;

                // The craft only counts if it added one of these at that level.
                int level = int.Parse(fields[1]);
                ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                // The count must strictly rise. An upgrade moves an item from level 1 to level 2,
                // so the level 2 count goes from 0 to 1; a craft that did not happen leaves it
                // unchanged and nothing is shown.
                if (CountAt(player, shared.m_name, level) <= int.Parse(fields[2]))
                    return;
                // Level 1 means a first craft and needs On; any higher level goes to Upgraded,
                // which checks UpgradeOn itself.
                if (level <= 1)
                {
                    if (On is { Value: true })
                        Due(player, fields[0]);
                }
                else
                    Upgraded(player, fields[0], shared, level);
            }
            catch (Exception e) { WarnOnce("the craft check", e); }
        }

        // One of our named items at one exact level, in the inventory.
        private static int CountAt(Player p, string name, int level)
        {
            int n = 0;
            // Stacks are summed, so an item that stacks adds its whole stack size, not just one.
            foreach (var it in p.GetInventory().GetAllItems())
                if (it != null && it.m_shared != null && it.m_shared.m_name == name && it.m_quality == level)
                    n += it.m_stack;
            return n;
        }
    }

    // On spawn, every text a character is owed but has not read yet.
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class SpawnPatch
    {
        private static void Postfix(Player __instance)
        {
            try
            {
                // Only the local player's spawn is handled, and nothing runs when both switches
                // are off.
                if ((On is not { Value: true } && UpgradeOn is { Value: false }) || __instance != Player.m_localPlayer)
                    return;
                // An id with an underscore is a milestone and passes whatever On says; a
                // first-craft id passes only while On is true. Either kind is queued only if it is
                // owed and still unread.
                foreach (string id in AllTextIds())
                    if ((On is { Value: true } || id.IndexOf('_') > 0) && __instance.HaveSeenTutorial(DuePrefix + id) && !__instance.HaveSeenTutorial(SeenPrefix + id))
                        Queue(id);
            }
            catch (Exception e) { WarnOnce("queueing unread texts", e); }
        }
    }

}
