/*
 * Shows a raven page the first time the local player crafts one of the listed items, and again
 * when an upgrade reaches a level that has its own page. It also keeps the key names in those
 * pages current. A craft patch compares inventory counts before and after crafting to learn
 * whether a craft or upgrade really happened, then sets a per-character due flag and queues the
 * page; the spawn patch queues again any due page whose read flag is still unset. Text builds each
 * page and wraps every key token in a link that keeps the token, so Refill can later put in new
 * key names. The speech, texts-tab and live patches call Refill whenever a page is shown or the
 * input device changes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    // Hugin, Odin's raven, turned informant: the first time you craft one of our items, he lands and leaves a page about it in the texts tab: what it does, which keys matter, and, for the weapons, what the unlocked specials can do.
    // Upgrades show a line on screen and bring him back when a new level has its own page.
    // Key tokens in a page ({S1}, {THROW}, ...) are wrapped as links carrying the token, so the key names can be filled in again when the binds or the input device change.
    internal static class Hugin
    {
        /// <summary>
        /// Flag names on the player's tutorial list: SeenPrefix plus an id is the page key handed
        /// to the raven and marks a page as read, while DuePrefix plus an id marks that the page
        /// was earned; Queue, Told and SpawnPatch test the two together.
        /// </summary>
        const string SeenPrefix = "oly_hugin_";
        const string DuePrefix = "oly_hugin_due_";
        /// <summary>
        /// Only the opening of the link tag, with no closing quote, so a single ordinal IndexOf
        /// finds a wrapped token of any name.
        /// </summary>
        const string MarkStart = "<link=\"oly:";

        /// <summary>
        /// Both are set in BindConfig; the checks treat a null On as off, but Upgraded treats a
        /// null UpgradeOn as on.
        /// </summary>
        internal static ConfigEntry<bool> On;
        internal static ConfigEntry<bool> UpgradeOn;

        /// <summary>
        /// Maps a weapon text id to the number that UnlockTooltips.NewAt takes, together with the
        /// new level, to list the moves that level unlocks; ids not in this table, such as the
        /// armour and the quiver, get no move line.
        /// </summary>
        static readonly Dictionary<string, int> s_weapons = new Dictionary<string, int>
        {
            {"olympus", 1}, {"chaos", 2}, {"leviathan", 4}, {"mjolnir", 3}, {"draupnir", 14},
            {"talon", 15}, {"shield", 9}, {"pick", 8}, {"nemean", 22},
        };

        // prefab name to text id; the pieces of a set share one text.
        static readonly Dictionary<string, string> s_ids = new Dictionary<string, string>
        {
            {"OLY_BladeOfOlympus", "olympus"},
            {"OLY_BladesOfChaos", "chaos"},
            {"OLY_LeviathanAxe", "leviathan"},
            {"OLY_Mjolnir", "mjolnir"},
            {"OLY_Draupnir", "draupnir"},
            {"OLY_TalonBow", "talon"},
            {"OLY_GuardianShield", "shield"},
            {"OLY_HuldraPick", "pick"},
            {"OLY_NemeanCestus", "nemean"},
            {"OLY_RunicQuiver", "quiver"},
            {"OLY_ValkyrieChest", "valkyrie"},
            {"OLY_ValkyrieLegs", "valkyrie"},
            {"OLY_ValkyrieHelmet", "valkyrie"},
            {"OLY_RageChest", "rage"},
            {"OLY_RageLegs", "rage"},
            {"OLY_RageHelmet", "rage"},
            {"OLY_RageCloak", "ragecloak"},
            {"OLY_ThorChest", "thor"},
            {"OLY_ThorLegs", "thor"},
            {"OLY_ThorHood", "thor"},
            {"OLY_ThorCloak", "thorcloak"},
        };

        static readonly string[] s_built = new string[0];

        /// <summary>
        /// Matches a key token such as {S1} or {THROW}: braces around capital letters and digits
        /// only, capturing the name inside; a match with no label is left exactly as typed.
        /// </summary>
        static readonly Regex Tokens = new Regex("\\{([A-Z0-9]+)\\}");
        /// <summary>
        /// Matches one wrapped token and captures its name; the lazy .*? stops at the first closing
        /// link tag, so neighbouring links are replaced one at a time, and Singleline lets a label
        /// span lines.
        /// </summary>
        static readonly Regex MarkPage = new Regex("<link=\"oly:([A-Z0-9]+)\">.*?</link>", RegexOptions.Singleline);

        /// <summary>
        /// Tunables for gamepad labels: icon size as a percentage of the text size, how far in em
        /// the icon is lifted, and the space in em on each side of the plus in a combo.
        /// </summary>
        internal static int IconSize = 80;
        internal static float IconRaise = 0.05f;
        internal static float PlusRoom = 0.1f;

        /// <summary>
        /// Topic text to text id, built once on the first lookup from the translations current at
        /// that moment.
        /// </summary>
        static Dictionary<string, string> s_byTopic;

        /// <summary>
        /// Labels already warned about, so WarnOnce logs each label only once per session.
        /// </summary>
        static readonly HashSet<string> s_warned = new HashSet<string>();

        /// <summary>
        /// Texts keyed without the leading $ that the T lookups use. Has checks this table, so a
        /// level has its own page only if a key for it exists here, for example chaos_2 and chaos_4
        /// but no chaos_3.
        /// </summary>
        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            {"oly_hugin_nokey", "(no key set)"},
            {"oly_hugin_levelup", "{0} level {1}: {2}"},
            {"oly_hugin_pad_hold", "{0} (hold)"},
            {"oly_hugin_pad_away", "{0} (weapons put away)"},
            {"oly_hugin_pad_away_hold", "{0} (hold, weapons put away)"},
            {"oly_hugin_dthrow_keys", "{0} or your secondary attack"},
            {"oly_hugin_dthrow_pad", "your secondary attack, {0}"},
            {"oly_hugin_olympus_topic", "Blade of Olympus"},
            {"oly_hugin_olympus", "A god-forged greatsword. Its strikes leap to nearby foes as chain lightning, and its secondary attack, Divine Reckoning, smites the ground. Upgrade it, and I will return when its runes wake."},
            {"oly_hugin_olympus_2_topic", "Blade of Olympus: Judgment"},
            {"oly_hugin_olympus_2", "Hold {S1} through the wind-up: sky bolts strike the enemies around you and stagger them. Let go early and it fizzles for free."},
            {"oly_hugin_olympus_4_topic", "Blade of Olympus: Lightning dash"},
            {"oly_hugin_olympus_4", "Press {S2} to dash along your view straight through your foes: each is struck by chain lightning, staggered and flung aside."},
            {"oly_hugin_chaos_topic", "Blades of Chaos"},
            {"oly_hugin_chaos", "Chained blades that strike from afar and set foes ablaze. Upgrades make the flames hotter, then wake ember bursts and a cyclone of blades. I will return when their runes wake."},
            {"oly_hugin_chaos_2_topic", "Blades of Chaos: Plume of Prometheus"},
            {"oly_hugin_chaos_2", "Press {S1}: the blades flip to a reverse grip for a two-handed plunge, and a ring of fire burns and throws back the enemies around you."},
            {"oly_hugin_chaos_4_topic", "Blades of Chaos: Chain grab"},
            {"oly_hugin_chaos_4", "Press {S2} and a blade flies out on its chain: tap to yank a smaller enemy to you, hold to fly to it. Big ones and bosses always pull you in. With no enemy, hold to hook the ground or a wall."},
            {"oly_hugin_leviathan_topic", "Leviathan Axe"},
            {"oly_hugin_leviathan", "Your secondary attack throws it and freezes what it hits; {RECALL} calls it back, cutting through everything on the way. I will return when its runes wake."},
            {"oly_hugin_leviathan_2_topic", "Leviathan Axe: Hel's Touch"},
            {"oly_hugin_leviathan_2", "Press {S1} to plant the axe: a ring of frost hurts, slows and staggers the enemies around you and leaves them one hit from freezing."},
            {"oly_hugin_leviathan_4_topic", "Leviathan Axe: Glacial Rake"},
            {"oly_hugin_leviathan_4", "Press {S2} for a heavy chop that sends ice spikes racing ahead: enemies already carrying ice freeze at once, the rest get two hits of ice."},
            {"oly_hugin_mjolnir_topic", "Mjolnir"},
            {"oly_hugin_mjolnir", "Your secondary attack is the Shockwave. With Mjolnir drawn, {THROW} throws it and {RECALL} brings it back; from level 3, {THROW} while it flies pulls you to it. It never harms what was built. I will return when its runes wake."},
            {"oly_hugin_mjolnir_2_topic", "Mjolnir: Gale"},
            {"oly_hugin_mjolnir_2", "Press {S1}: a blast of wind shoves every enemy around you away. No damage, just room to breathe."},
            {"oly_hugin_mjolnir_4_topic", "Mjolnir: Eye of the Storm"},
            {"oly_hugin_mjolnir_4", "Press {S2} to throw Mjolnir and stop it in mid-air as a storm: the wind drags enemies in, lightning arcs to them, then a thunderclap blows them away. With the hammer already thrown, the key turns it into the storm where it is."},
            {"oly_hugin_draupnir_topic", "Draupnir Spear"},
            {"oly_hugin_draupnir", "Throw it ({DTHROW}): a copy flies out of the ring while the spear stays in your hand. The copy sticks and glows; {DETONATE} sets every copy off. I will return when its runes wake."},
            {"oly_hugin_draupnir_2_topic", "Draupnir Spear: Splitting Throw"},
            {"oly_hugin_draupnir_2", "Press {S1}: one throw splits into three spears in a fan, each hitting like a throw. The middle one stays planted for {DETONATE} to set off."},
            {"oly_hugin_draupnir_4_topic", "Draupnir Spear: Ninth Night"},
            {"oly_hugin_draupnir_4", "Press {S2}: a rain of spears falls in a ring around the point you aim at. Each stays planted where it lands and goes off with your next {DETONATE}."},
            {"oly_hugin_talon_topic", "Talon Bow"},
            {"oly_hugin_talon", "It shoots any arrow, quietly, and never breaks. I will return when its runes wake."},
            {"oly_hugin_talon_2_topic", "Talon Bow: Talon Volley"},
            {"oly_hugin_talon_2", "Press {S1}: conjured blue arrows fly out in a fan, each hitting for the bow's damage. It needs no arrow."},
            {"oly_hugin_talon_3_topic", "Talon Bow: Marking shot"},
            {"oly_hugin_talon_3", "Your secondary attack now fires a quick blue arrow that marks the creature it hits: a red X floats above it for every player, and everyone's hits on it do more damage."},
            {"oly_hugin_talon_4_topic", "Talon Bow: Spirit Hawk"},
            {"oly_hugin_talon_4", "Press {S2}: a hawk of blue light strikes the creatures around you again and again, marked ones first, and staggers them hard. It needs no arrow."},
            {"oly_hugin_nemean_topic", "Nemean Cestus"},
            {"oly_hugin_nemean", "Lion-headed gauntlets. Every second punch shoots a lion head out on its chain. Your secondary attack is the Charging punch: you dash forward behind your fists into one big hit. Block with them for less stamina, and every hit you block is answered with a chain punch back. Raise your block just as a blow lands, and both lion heads strike back at once. I will return when their runes wake."},
            {"oly_hugin_nemean_2_topic", "Nemean Cestus: Lion's Rebound"},
            {"oly_hugin_nemean_2", "Press {S1} up close: a lion head bites the enemy and stuns it while the recoil throws you back, the other head strikes it as you fly, then the first rips free. Your Charging punch is ready at once to charge straight back in, and it now goes further and hits harder."},
            {"oly_hugin_nemean_3_topic", "Nemean Cestus: Chain anchor and Lion's might"},
            {"oly_hugin_nemean_3", "With the Cestus drawn, press {THROW}: a lion head flies to the ground, rock, tree or wall you aim at, bites in, and the chain pulls you there.\n\nThe lion's might wakes too: your punches now ignore a monster's resistance to blunt. Seekers, Trolls, Lox and Abominations, which shrug off a big share of a normal blow, take your full damage and stagger like any other. Seekers alone take twice what they did before. And while you charge, no hit can stagger you or push you back."},
            {"oly_hugin_nemean_4_topic", "Nemean Cestus: Lion smash"},
            {"oly_hugin_nemean_4", "Press {S2}: both lion heads fly up on their chains and slam down on the nearest enemy in front of you, hurting and throwing back everything where they land. Your Charging punch now scoops up smaller enemies and carries them along, and ends in a chain lash to both sides. And no block can stop your punches any more: an enemy that blocks them is staggered harder."},
            {"oly_hugin_shield_topic", "Guardian Shield"},
            {"oly_hugin_shield", "It rests folded on your forearm and snaps open when you block. Weaker for holding a block, made for parrying. Upgrades let you walk freely while it is folded, then make a clean parry strike back."},
            {"oly_hugin_pick_topic", "Huldra Pick"},
            {"oly_hugin_pick", "A pickaxe that grows with you: every upgrade breaks harder rock, from copper and tin up to flametal. Work a Wishbone into it at level 3 and its runes pulse when silver is buried near."},
            {"oly_hugin_valkyrie_topic", "Valkyrie armor"},
            {"oly_hugin_valkyrie", "Wear all three Valkyrie pieces for the Valkyrie's Blessing: softer falls, stronger parries, stamina back on every parry and faster stamina. It grows with your lowest piece."},
            {"oly_hugin_rage_topic", "Black Bear armor"},
            {"oly_hugin_rage", "Wear the whole set, pelt included, to build Rage as you fight. With half a bar or more, press {SET} for Spartan Rage: more damage dealt, less taken. It grows with your lowest piece."},
            {"oly_hugin_ragecloak_topic", "Black Bear Pelt"},
            {"oly_hugin_ragecloak", "A whole bear pelt, the Black Bear set's fourth piece: it keeps the cold away, and running and jumping cost a little less stamina."},
            {"oly_hugin_thor_topic", "Thor armor"},
            {"oly_hugin_thor", "Wear tunic, legwraps, hood and cloak to fill Thor's bar by fighting and parrying. Full: press {SET} for Power of Thor (sky bolts on your hits). The set also keeps you dry, resists frost and lightning, and makes hammer swings cheaper. With Mjolnir, the bond grows with the set."},
            {"oly_hugin_thorcloak_topic", "Thunderer's Cloak"},
            {"oly_hugin_thorcloak", "A hide cloak with a Mjolnir pendant, the Thor set's fourth piece: it resists lightning, and blocking costs a little less stamina."},
            {"oly_hugin_quiver_topic", "Runic Quiver"},
            {"oly_hugin_quiver", "Wear it and your bow shoots from it first, then from your bag. It holds a stack of {KINDS} kind of arrow and makes you better with bows. Press {QOPEN} with your inventory open to look inside: right-click an arrow to shoot that kind, Shift + right-click to lock its slot to that kind, so it keeps its place even when empty and picked-up arrows of that kind go back into it. Its runes wake when you hold the Talon Bow. I will return when it grows."},
            {"oly_hugin_quiver_2_topic", "Runic Quiver: {KINDS} kinds"},
            {"oly_hugin_quiver_2", "Mistland craft has made it roomier: it now carries {KINDS} kinds of arrows side by side, and its runes bear {LIGHTER} of their weight. Press {QNEXT} to reach for the other kind without stopping to look."},
            {"oly_hugin_quiver_3_topic", "Runic Quiver: {KINDS} kinds"},
            {"oly_hugin_quiver_3", "Tempered in Ashlands fire, it now carries {KINDS} kinds of arrows, and the runes bear {LIGHTER} their weight. Keep a kind for every foe you meet out there, and turn to the right one with {QNEXT} as the fight changes."},
            {"oly_hugin_quiver_4_topic", "Runic Quiver: {KINDS} kinds"},
            {"oly_hugin_quiver_4", "Bound in fur and ice from the Deep North, it has reached its full strength: {KINDS} kinds of arrows at your side, {LIGHTER} their weight still carried by the runes. There is nothing left for me to teach you about it. Go and hunt."},
        };

        /// <summary>
        /// Binds the two local switches. Until this runs both entries are null, which turns
        /// first-craft pages off but leaves upgrade lines on.
        /// </summary>
        public static void BindConfig(ConfigFile cfg)
        {
            On = Cfg.Local<bool>(cfg, "Hugin", "Hugin on first craft", true, "The first time you craft one of our items, Hugin the raven lands and tells you what it does (keys, specials, set ability). Once per item per character; the text stays in the raven-texts tab of your inventory. Also off when the game's own Tutorials setting is off.", null);
            UpgradeOn = Cfg.Local<bool>(cfg, "Hugin", "Hugin on upgrades", true, "Upgrading one of our items shows what the new level brings as a line on screen, and Hugin lands again when it wakes a new runic attack. Once per level per character.", null);
        }

        /// <summary>
        /// Returns early unless pages are on, a local player exists and the id is in s_built;
        /// otherwise it marks the page due and queues it. Any exception is logged once and
        /// swallowed.
        /// </summary>
        internal static void Built(string id)
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (On == null || !On.Value || !p || Array.IndexOf(s_built, id) < 0)
                {
                    return;
                }
                Due(p, id);
            }
            catch (Exception e) { WarnOnce("the first-build check", e); }
        }

        static void Due(Player p, string id)
        {
            // A page already read is never marked due or queued again. The due flag lets
            // SpawnPatch queue the page on a later spawn while its read flag is still unset.
            if (p.HaveSeenTutorial(SeenPrefix + id))
            {
                return;
            }
            p.SetSeenTutorial(DuePrefix + id);
            Queue(id);
        }

        // the upgrade text: one line on screen, then Hugin again if the new level has a page of its own.
        static void Upgraded(Player p, string id, ItemDrop.ItemData.SharedData shared, int level)
        {
            int bit;
            // Only an explicit false stops the upgrade line and the level page.
            if (UpgradeOn != null && !UpgradeOn.Value)
            {
                return;
            }
            // For a weapon, the line appears only if NewAt reports at least one move for this
            // level; the moves are joined with commas into the third slot of the level-up pattern.
            if (s_weapons.TryGetValue(id, out bit))
            {
                List<string> moves = UnlockTooltips.NewAt(bit, level);
                if (moves.Count > 0)
                {
                    // The slots are filled with Replace rather than String.Format, so a stray
                    // brace in a translated pattern cannot throw.
                    p.Message(MessageHud.MessageType.Center, T("$oly_hugin_levelup").Replace("{0}", T(shared.m_name)).Replace("{1}", level.ToString()).Replace("{2}", String.Join(", ", moves)));
                }
            }
            else if (id == "quiver")
            {
                // f is one minus WeightAt(level): WeightAt 0.5 gives f 0.5 and the words "half the
                // weight", while WeightAt 0.25 gives f 0.75, which Share turns into "three
                // quarters lighter".
                float f = 1f - QuiverCfg.WeightAt(level);
                string lighter = Mathf.Approximately(f, 0.5f) ? "half the weight" : Share(f) + " lighter";
                // For example, TypesAt 3 and BowsAt 10 give "three kinds, …, Bows +10".
                string line = String.Format("{0} kinds, {1}, Bows +{2}", Number(QuiverCfg.TypesAt(level)), lighter, QuiverCfg.BowsAt(level));
                p.Message(MessageHud.MessageType.Center, T("$oly_hugin_levelup").Replace("{0}", T(shared.m_name)).Replace("{1}", level.ToString()).Replace("{2}", line));
            }
            // Every item is checked for a level page. For example, a Leviathan Axe upgraded to 4
            // looks up oly_hugin_leviathan_4, finds it, and marks it due and queues it; a level
            // with no page shows only the line.
            string pieceId = id + "_" + level.ToString();
            if (Has("$oly_hugin_" + pieceId))
            {
                Due(p, pieceId);
            }
        }

        /// <summary>
        /// Yields every page id: each distinct text id once, since set pieces share one, followed
        /// by those of its level pages 2 to 4 that exist in English, then the s_built ids.
        /// SpawnPatch uses this list to find unread due pages, and IdForTopic uses it to map topics
        /// back to ids.
        /// </summary>
        static IEnumerable<string> AllTextIds()
        {
            foreach (string id in new HashSet<string>(s_ids.Values))
            {
                yield return id;
                for (int l = 2; l <= 4; l++)
                {
                    if (Has("$oly_hugin_" + id + "_" + l.ToString()))
                    {
                        yield return id + "_" + l.ToString();
                    }
                }
            }
            foreach (string id in s_built)
            {
                yield return id;
            }
        }

        /// <summary>
        /// Takes a $ token and drops its first character before the lookup, so callers must pass
        /// the $ form.
        /// </summary>
        static bool Has(string token)
        {
            return English.ContainsKey(token.Substring(1));
        }

        // brings the raven in if he is not there yet and hands him the page.
        internal static void Queue(string id)
        {
            // With no Tutorial instance nothing is queued and no flag changes, so a due page stays
            // due for the next spawn.
            Tutorial tutorial = Tutorial.instance;
            if (!tutorial)
            {
                return;
            }
            // Spawns the raven only when none exists yet; an existing raven is just handed another
            // page.
            if (!Raven.IsInstantiated() && tutorial.m_ravenPrefab)
            {
                UnityEngine.Object.Instantiate(tutorial.m_ravenPrefab, Vector3.zero, Quaternion.identity);
            }
            string topic = Topic(id);
            string text = Text(id);
            // an earlier level whose page is due but was never read goes with it; a page already read is left out.
            int cut = id.LastIndexOf('_');
            Player p = Player.m_localPlayer;
            int k;
            // For chaos_4, cut is 5 and k is 4, so m runs 3 then 2. chaos_3 has no text and is
            // skipped. chaos_2 is folded in only if it was due and never read, and it is then
            // marked read so SpawnPatch won't queue it again on its own.
            if (p && cut > 0 && int.TryParse(id.Substring(cut + 1), out k))
            {
                string item = id.Substring(0, cut);
                for (int m = k - 1; m >= 2; m--)
                {
                    string skipped = item + "_" + m.ToString();
                    if (Has("$oly_hugin_" + skipped) && p.HaveSeenTutorial(DuePrefix + skipped) && !p.HaveSeenTutorial(SeenPrefix + skipped))
                    {
                        // The loop counts down and prepends each time, so the pages end in rising
                        // order, level 2 first and the new level last.
                        text = Text(skipped) + "\n\n" + text;
                        p.SetSeenTutorial(SeenPrefix + skipped);
                    }
                }
            }
            // The key handed over is SeenPrefix plus id, the same name Due and SpawnPatch test as
            // the read flag; the topic serves as both topic and label.
            Raven.AddTempText(SeenPrefix + id, topic, text, topic, false);
        }

        // a page's topic, the quiver's numbers filled in, as the raven and the texts tab show it.
        static string Topic(string id)
        {
            string topic = T("$oly_hugin_" + id + "_topic");
            // StartsWith also catches quiver_2 to quiver_4, whose topics carry {KINDS}.
            if (id.StartsWith("quiver"))
            {
                topic = QuiverText(topic, id);
            }
            return topic;
        }

        // a page's text, the quiver's numbers filled in and each key token wrapped as a link that carries the token.
        internal static string Text(string id)
        {
            string text = T("$oly_hugin_" + id);
            if (id.StartsWith("quiver"))
            {
                text = QuiverText(text, id);
            }
            // For {S1}, the match becomes the link opening, then S1, a closing quote and bracket,
            // the orange key name, and the closing link tag. A token with no label for the current
            // device, such as LIGHT while a keyboard is in use, stays plain text and is never
            // wrapped.
            return Tokens.Replace(text, m => {
                    string label = Label(m.Groups[1].Value);
                    return label == null ? m.Value : MarkStart + m.Groups[1].Value + "\">" + label + "</link>";
                });
        }

        // a page already wrapped once only needs its key names again.
        internal static string Refill(string text)
        {
            // Text with no link, including null and empty, comes back unchanged, so any speech
            // text may be passed in.
            if (String.IsNullOrEmpty(text) || text.IndexOf(MarkStart, StringComparison.Ordinal) < 0)
            {
                return text;
            }
            // Each link's label is rebuilt from its token for the current device; a token that now
            // has no label keeps its old link and label.
            return MarkPage.Replace(text, m =>
                {
                    string label = Label(m.Groups[1].Value);
                    return label == null ? m.Value : MarkStart + m.Groups[1].Value + "\">" + label + "</link>";
                });
        }

        static string Label(string name)
        {
            // The pad label is tried only while a gamepad is active and PadCombos.On is set; a
            // token PadLabel doesn't name falls back to KeyLabel.
            string lit = ZInput.IsGamepadActive() && PadCombos.On != null && PadCombos.On.Value ? PadLabel(name) : null;
            return lit ?? KeyLabel(name);
        }

        static string KeyLabel(string name)
        {
            // RECALL and DETONATE share the recall key, and DTHROW names the throw key inside its
            // sentence; unknown names return null, so the token is left alone.
            switch (name)
            {
                case "THROW": return Key(Controls.MjolnirThrowKey);
                case "RECALL": case "DETONATE":
                    return Key(Controls.RecallKey);
                case "DTHROW":
                    return T("$oly_hugin_dthrow_keys").Replace("{0}", Key(Controls.MjolnirThrowKey));
                case "S1": return Key(SpecialKeys.Key(1));
                case "S2": return Key(SpecialKeys.Key(2));
                case "SET": return Key(Controls.RageKey);
                default: return null;
            }
        }

        static string PadLabel(string name)
        {
            // Block is the held button of every combo and pair is the button PadCombos.ThrowButton
            // names; for example, S1 reads as block plus attack in one orange span.
            string block = Pad("JoyBlock");
            string pair = Pad(PadCombos.ThrowButton);
            switch (name)
            {
                case "S1": return Combo(block, Pad("JoyAttack"));
                case "S2": return Combo(block, Pad("JoySecondaryAttack"));
                case "SET": return Combo(block, Pad("JoyHide"));
                case "THROW": case "DETONATE":
                    return Combo(block, pair);
                case "RECALL":
                    return T("$oly_hugin_pad_hold").Replace("{0}", Combo(block, pair));
                case "DTHROW":
                    // On a pad, DTHROW names only the secondary attack, in orange, not a combo.
                    return T("$oly_hugin_dthrow_pad").Replace("{0}", "<color=orange>" + Pad("JoySecondaryAttack") + "</color>");
                case "LIGHT":
                    return T("$oly_hugin_pad_away").Replace("{0}", Combo(block, pair));
                case "TRIP":
                    return T("$oly_hugin_pad_away_hold").Replace("{0}", Combo(block, pair));
                default:
                    return null;
            }
        }

        // the pair reads as one orange word, a little room around the plus.
        static string Combo(string a, string b)
        {
            // A PlusRoom of 0.1 gives "<space=0.1em>" on each side of the plus, and the invariant
            // culture keeps the decimal point a dot in locales that use a comma. A value of zero
            // or less drops the spacing.
            string gap = PlusRoom > 0f ? "<space=" + PlusRoom.ToString("0.###", CultureInfo.InvariantCulture) + "em>" : "";
            return "<color=orange>" + a + gap + "+" + gap + b + "</color>";
        }

        static string Pad(string button)
        {
            string icon = PadCombos.Icon(button);
            // An empty icon falls back to the button's name. Otherwise IconSize 80 and IconRaise
            // 0.05 give "<size=80%><voffset=0.05em>icon</voffset></size>".
            if (icon.Length == 0)
            {
                return PadCombos.Name(button, null);
            }
            string raise = IconRaise.ToString("0.###", CultureInfo.InvariantCulture);
            return "<size=" + IconSize.ToString() + "%><voffset=" + raise + "em>" + icon + "</voffset></size>";
        }

        // the quiver's pages carry its open and switch keys and the numbers of the level they belong to.
        static string QuiverText(string text, string id)
        {
            int cut = id.LastIndexOf('_');
            int parsed;
            // The level comes from the id suffix, so quiver_3 reads level 3 and plain quiver, with
            // no underscore, reads level 1.
            int level = cut > 0 && int.TryParse(id.Substring(cut + 1), out parsed) ? parsed : 1;
            // The open key is shown with Alt in front, or as the no-key text when the entry is
            // null or its name is empty.
            string open = QuiverCfg.WindowKey != null ? TipLines.Key(QuiverCfg.WindowKey.Value) : "";
            return text.Replace("{QOPEN}", "<color=orange>" + (open.Length > 0 ? "Alt + " + open : T("$oly_hugin_nokey")) + "</color>")
                .Replace("{QNEXT}", Key(QuiverCfg.SwitchKey))
                .Replace("{KINDS}", Number(QuiverCfg.TypesAt(level)))
                .Replace("{LIGHTER}", Share(1f - QuiverCfg.WeightAt(level)));
        }

        static string Number(int n)
        {
            // 1 to 6 become words and anything else stays digits, for example 0 gives "0" and 7
            // gives "7".
            if (n < 1 || n > 6)
            {
                return n.ToString();
            }
            return new[] { "one", "two", "three", "four", "five", "six" }[n - 1];
        }

        static string Share(float f)
        {
            // Mathf.Approximately absorbs float error from 1f - WeightAt. Other shares round to a
            // whole percent, for example 0.3 gives "30%".
            if (Mathf.Approximately(f, 0.25f))
            {
                return "a quarter";
            }
            if (Mathf.Approximately(f, 0.5f))
            {
                return "half";
            }
            if (Mathf.Approximately(f, 0.75f))
            {
                return "three quarters";
            }
            return Mathf.RoundToInt(f * 100f).ToString() + "%";
        }

        static string Key(ConfigEntry<KeyCode> key)
        {
            // A null entry, or a key TipLines.Key names as empty, shows the translated no-key
            // text; either way the result is orange.
            string name = key != null ? TipLines.Key(key.Value) : "";
            return "<color=orange>" + (name.Length > 0 ? name : T("$oly_hugin_nokey")) + "</color>";
        }

        static int Device()
        {
            // 0 means keyboard labels. Otherwise the value is 1 plus the glyph set times 64 plus
            // the pad type, so a change of glyph set or pad type gives a new number for LivePatch
            // to compare.
            if (!ZInput.IsGamepadActive() || PadCombos.On == null || !PadCombos.On.Value)
            {
                return 0;
            }
            return 1 + (int)ZInput.CurrentGlyph * 64 + (int)ZInput.ConnectedGamepadType;
        }

        // the open page of the texts tab: its key names again, or, with no link left in it, the page rebuilt from its topic.
        internal static void RefillTab(TextsDialog dlg)
        {
            TMP_Text area = dlg.m_textArea;
            if (!area)
            {
                return;
            }
            // A page that still has links just gets its labels rebuilt.
            string filled = Refill(area.text);
            // With no link in it, the page is matched back to an id through the topic shown, and
            // rebuilt only when its translated text holds a brace, that is, a token to fill.
            if (filled != null && filled.IndexOf(MarkStart, StringComparison.Ordinal) < 0)
            {
                string id = IdForTopic(dlg.m_textAreaTopic ? dlg.m_textAreaTopic.text : null);
                if (id != null && T("$oly_hugin_" + id).IndexOf('{') >= 0)
                {
                    filled = Told(id);
                }
            }
            // Assigns only on a change, so the field isn't reset to identical content.
            if (filled != area.text)
            {
                area.text = filled;
            }
        }

        static string IdForTopic(string topic)
        {
            string id;
            if (String.IsNullOrEmpty(topic))
            {
                return null;
            }
            // The first id to claim a topic keeps it, so a later id with the same translated topic
            // is never returned.
            if (s_byTopic == null)
            {
                var byTopic = new Dictionary<string, string>();
                foreach (string candidate in AllTextIds())
                {
                    string key = Topic(candidate);
                    if (!byTopic.ContainsKey(key))
                    {
                        byTopic[key] = candidate;
                    }
                }
                s_byTopic = byTopic;
            }
            return s_byTopic.TryGetValue(topic, out id) ? id : null;
        }

        // the earlier levels Queue folded into this page have no entry of their own in the tab, so they ride along here too.
        static string Told(string id)
        {
            // For a level page, earlier levels that are marked read but have no topic of their own
            // among the known texts were folded in by Queue, so they are prepended again, lowest
            // level first.
            string told = Text(id);
            Player p = Player.m_localPlayer;
            int k = id.LastIndexOf('_');
            int k2;
            if (!p || k <= 0 || !int.TryParse(id.Substring(k + 1), out k2))
            {
                return told;
            }
            var shown = new HashSet<string>();
            // Collects the known text keys into a set, so each earlier level costs one lookup.
            foreach (KeyValuePair<string, string> page in p.GetKnownTexts())
            {
                shown.Add(page.Key);
            }
            string item = id.Substring(0, k);
            for (int m = k2 - 1; m >= 2; m--)
            {
                string skipped = item + "_" + m.ToString();
                if (Has("$oly_hugin_" + skipped) && p.HaveSeenTutorial(SeenPrefix + skipped) && !shown.Contains(Topic(skipped)))
                {
                    told = Text(skipped) + "\n\n" + told;
                }
            }
            return told;
        }

        static string T(string token)
        {
            return LocalizationManager.Instance.TryTranslate(token);
        }

        static void WarnOnce(string what, Exception e)
        {
            // HashSet.Add returns false for a label already present, so repeats stay silent;
            // Prefix and Postfix share the label "the craft check", so one warning covers both.
            if (s_warned.Add(what))
            {
                Logger.LogWarning("Hugin: " + what + " failed (logged once; no raven): " + e.Message);
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class CraftPatch
        {
            /// <summary>
            /// Private InventoryGui fields read through field refs: the recipe being crafted and
            /// the item being upgraded, which is null for a fresh craft.
            /// </summary>
            static readonly AccessTools.FieldRef<InventoryGui, Recipe> s_recipe = AccessTools.FieldRefAccess<InventoryGui, Recipe>("m_craftRecipe");
            static readonly AccessTools.FieldRef<InventoryGui, ItemDrop.ItemData> s_upgrade = AccessTools.FieldRefAccess<InventoryGui, ItemDrop.ItemData>("m_craftUpgradeItem");

            static void Prefix(InventoryGui __instance, Player player, out string __state)
            {
                // A null state tells Postfix to do nothing: pages off, a crafter who isn't the
                // local player, a missing recipe or a prefab not in s_ids.
                __state = null;
                try
                {
                    if (((On == null || !On.Value) && UpgradeOn != null && !UpgradeOn.Value) || !player || player != Player.m_localPlayer)
                    {
                        return;
                    }
                    Recipe recipe = s_recipe(__instance);
                    if (!recipe || !recipe.m_item)
                    {
                        return;
                    }
                    string id;
                    if (!s_ids.TryGetValue(recipe.m_item.gameObject.name, out id))
                    {
                        return;
                    }
                    ItemDrop.ItemData upgrading = s_upgrade(__instance);
                    if (upgrading == null && (On == null || !On.Value))
                    {
                        return;
                    }
                    // Upgrading a level 2 item wants level 3; a fresh craft wants level 1.
                    int want = upgrading != null ? upgrading.m_quality + 1 : 1;
                    // the id, the level and the count at that level before the craft; the count after tells whether it succeeded.
                    __state = id + "|" + want.ToString() + "|" + CountAt(player, recipe.m_item.m_itemData.m_shared.m_name, want).ToString();
                }
                catch (Exception e) { WarnOnce("the craft check", e); }
            }

            static void Postfix(InventoryGui __instance, Player player, string __state)
            {
                if (__state == null)
                {
                    return;
                }
                try
                {
                    // The parts are id, level and count before, in the order Prefix joined them.
                    string[] parts = __state.Split('|');
                    Recipe recipe = s_recipe(__instance);
                    if (!recipe || !recipe.m_item)
                    {
                        return;
                    }
                    int want = int.Parse(parts[1]);
                    ItemDrop.ItemData.SharedData shared = recipe.m_item.m_itemData.m_shared;
                    // Only a rise in the count at the wanted level counts as success. Upgrading a
                    // level 2 axe with none at level 3 goes from 0 to 1, and crafting a second new
                    // Mjolnir while holding one goes from 1 to 2; a failed craft leaves the count
                    // unchanged, and nothing happens.
                    if (CountAt(player, shared.m_name, want) <= int.Parse(parts[2]))
                    {
                        return;
                    }
                    // Level 1 is a first craft and earns the item's main page; higher levels go
                    // through Upgraded.
                    if (want <= 1)
                    {
                        Due(player, parts[0]);
                    }
                    else
                    {
                        Upgraded(player, parts[0], shared, want);
                    }
                }
                catch (Exception e) { WarnOnce("the craft check", e); }
            }

            static int CountAt(Player p, string name, int level)
            {
                int n = 0;
                // Sums the stack sizes of items with the same shared name and quality, skipping
                // null entries.
                foreach (ItemDrop.ItemData i in p.GetInventory().GetAllItems())
                {
                    if (i?.m_shared != null && i.m_shared.m_name == name && i.m_quality == level)
                    {
                        n += i.m_stack;
                    }
                }
                return n;
            }
        }

        // texts that came due but were never read land again on the next spawn.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class SpawnPatch
        {
            static void Postfix(Player __instance)
            {
                try
                {
                    // After each spawn of the local player, every due page whose read flag is
                    // unset is queued again, so pages Queue could not deliver are not lost.
                    if (((On == null || !On.Value) && UpgradeOn != null && !UpgradeOn.Value) || __instance != Player.m_localPlayer)
                    {
                        return;
                    }
                    foreach (string id in AllTextIds())
                    {
                        if (((On != null && On.Value) || id.IndexOf('_') > 0) && __instance.HaveSeenTutorial(DuePrefix + id) && !__instance.HaveSeenTutorial(SeenPrefix + id))
                        {
                            Queue(id);
                        }
                    }
                }
                catch (Exception e) { WarnOnce("queueing unread texts", e); }
            }
        }

        [HarmonyPatch(typeof(Chat), "SetNpcText")]
        static class SpeechPatch
        {
            static void Prefix(ref string text)
            {
                try
                {
                    // Rewrites the text before the raven speaks it, so a page built under one
                    // device shows the current key names.
                    text = Refill(text);
                }
                catch (Exception e) { WarnOnce("filling in the keys", e); }
            }
        }

        [HarmonyPatch(typeof(TextsDialog), "ShowText", new Type[] { typeof(TextsDialog.TextInfo) })]
        static class TextsTabPatch
        {
            static void Postfix(TextsDialog __instance)
            {
                try
                {
                    // Runs after the tab shows a page, to bring its key names up to date or
                    // rebuild it.
                    RefillTab(__instance);
                }
                catch (Exception e) { WarnOnce("filling in the keys", e); }
            }
        }

        // when the input device changes, the raven's speech and the open texts tab get the new key names.
        [HarmonyPatch(typeof(Chat), "UpdateNpcTexts")]
        static class LivePatch
        {
            /// <summary>
            /// Chat's private list of open NPC speech texts.
            /// </summary>
            static readonly AccessTools.FieldRef<Chat, List<Chat.NpcText>> s_npcTexts = AccessTools.FieldRefAccess<Chat, List<Chat.NpcText>>("m_npcTexts");
            /// <summary>
            /// -1 matches no Device value, so the first call always refreshes.
            /// </summary>
            static int s_device = -1;

            static void Postfix(Chat __instance)
            {
                try
                {
                    int device = Device();
                    // The refresh runs only when Device changes, not on every call.
                    if (device == s_device)
                    {
                        return;
                    }
                    s_device = device;
                    foreach (Chat.NpcText t in s_npcTexts(__instance))
                    {
                        // Only speech that carries one of these links and has a text field is
                        // rewritten; UpdateText then pushes the new text to the field.
                        if (t != null && t.m_text != null && t.m_textField && t.m_text.IndexOf(MarkStart, StringComparison.Ordinal) >= 0)
                        {
                            t.m_text = Refill(t.m_text);
                            t.UpdateText();
                        }
                    }
                    InventoryGui gui = InventoryGui.instance;
                    // The texts tab is refreshed only while it is visible.
                    if (gui && gui.m_textsDialog && gui.m_textsDialog.gameObject.activeInHierarchy)
                    {
                        RefillTab(gui.m_textsDialog);
                    }
                }
                catch (Exception e) { WarnOnce("switching the keys", e); }
            }
        }
    }
}
