using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using OlympianArsenal.Runtime;
using UnityEngine;

namespace OlympianArsenal.DebugTools
{
    // Console access to every effect this mod registers.
    // "oly_fx <effect> [count]"  spawns it at the crosshair, "oly_fx list" names them, "oly_fx all"
    // plays each in turn so you can look at it without firing a single shot, and "oly_fx stop" ends that.
    // The prefab is found by name from ZNetScene, or from the Jotunn registry when ZNetScene lacks it.
    internal class OlyFxCommand : ConsoleCommand
    {
        // The three Shockwave impact looks, in the order "oly_fx shockwave" numbers them.
        private static readonly MjolnirImpactLook[] ImpactLooks = { MjolnirImpactLook.RockBurst, MjolnirImpactLook.ShockRing, MjolnirImpactLook.LightningBurst };
        private static readonly string[] EyeParts = { "rings", "arc", "clap", "sound" };
        // The player's heading, flattened: the preview faces this way.
        private static Quaternion YourHeading(Player p)
        {
            Vector3 flat = p.transform.forward;
            flat.y = 0f;
            return flat.sqrMagnitude > 1e-4f ? Quaternion.LookRotation(flat) : Quaternion.identity;
        }

        private static Coroutine s_tour;
        private static Player s_tourOwner;
        private const float LookGap = 4f;       // seconds on screen for each Shockwave look

        public override string Name => "oly_fx";
        public override string Help => "oly_fx <effect> [count] | list | all [seconds] | stop | bolt [A|B|ground] [count] | shockwave [1|2|3] | landing [count] | eye [rings|arc|clap|sound] | dash | look [1-4] | pickping [near|med|far] | guardparry | draupnir [1|2|4|core]   (spawns at the crosshair)";
        public override bool IsCheat => true;

        public override void Run(string[] args, Terminal context)
        {
            Player p = Player.m_localPlayer;
            if (!p || args.Length == 0) { context?.AddString(Help); return; }
            string sub = args[0].ToLowerInvariant();
            if (sub == "list") { List(context); return; }
            if (sub == "all") { Tour(p, args, context); return; }
            if (sub == "stop") { StopTour(context); return; }
            if (sub == "bolt") { Bolt(p, args, context); return; }
            if (sub == "shockwave") { Shockwave(p, args, context); return; }
            if (sub == "landing") { Landing(p, args, context); return; }
            if (sub == "draupnir") { DraupnirFx(p, args, context); return; }
            if (sub == "eye") { Eye(p, args, context); return; }
            if (sub == "dash") { DashLook.Preview(p, context); return; }
            if (sub == "look") { Look(p, args, context); return; }
            if (sub == "pickping") { OlyPickPulse.Preview(p, args, context); return; }
            if (sub == "guardparry") { OlyShieldFold.Preview(p, context); return; }

            int count = args.Length > 1 && int.TryParse(args[1], out int c) ? Mathf.Clamp(c, 1, 10) : 1;
            GameObject prefab = Find(args[0]);
            if (!prefab) { context?.AddString("oly_fx: prefab not found: " + args[0] + "   (oly_fx list shows ours)"); return; }
            string unsafeReason = Effects.Unsafe(prefab);
            if (unsafeReason != null) { context?.AddString("oly_fx: " + prefab.name + " is not just an effect (" + unsafeReason + "); refused"); return; }
            // The self-cleaning copy where there is one, else the prefab itself.
            GameObject fx = Effects.SelfCleaning(prefab.name);
            if (!fx) fx = prefab;
            Vector3 at = AimPoint(p);
            for (int i = 0; i < count; i++)
            {
                UnityEngine.Object.Instantiate(fx, at + Ring(i, count, 1.5f), Quaternion.identity);
            }
            context?.AddString($"oly_fx: {fx.name} x{count} at {at}");
        }

        // ZNetScene first, then the local Jotunn registry, then the same name with the OLY_ prefix.
        private static GameObject Find(string name)
        {
            GameObject g = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            if (!g) g = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (!g && !name.StartsWith("OLY_")) g = Jotunn.Managers.PrefabManager.Instance.GetPrefab("OLY_" + name);
            return g;
        }

        private static List<GameObject> OurEffects()
        {
            ZNetScene scene = ZNetScene.instance;
            if (!scene) return new List<GameObject>();
            return scene.m_prefabs.Concat(scene.m_nonNetViewPrefabs)
                .Where(go => go && go.name.StartsWith("OLY_") &&
                             !Effects.IsSelfCleaningCopy(go.name) &&   // the stripped twins, not effects of their own
                             Effects.Unsafe(go) == null)                // only what we would spawn from here
                .Distinct()
                .OrderBy(go => go.name)
                .ToList();
        }

        private static void List(Terminal context)
        {
            List<GameObject> all = OurEffects();
            if (all.Count == 0) { context?.AddString("oly_fx: no effects of ours are registered (in a world?)"); return; }
            context?.AddString($"oly_fx: {all.Count} effects of ours:");
            foreach (GameObject go in all)
            {
                context?.AddString("  " + go.name + (go.GetComponent<ZNetView>() ? "" : "   (local only)"));
            }
            context?.AddString("oly_fx <name> plays one; oly_fx all plays them in turn; oly_fx bolt A|B|ground shows the sky bolt");
        }

        // Plays each effect on its own, pausing long enough to look at it, without anyone typing a name.
        private static void Tour(Player p, string[] args, Terminal context)
        {
            float gap = args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float g)
                ? Mathf.Clamp(g, 1f, 10f) : 3f;
            List<GameObject> all = OurEffects();
            if (all.Count == 0) { context?.AddString("oly_fx: no effects of ours are registered"); return; }
            StopTour(null);
            s_tourOwner = p;
            // The coroutine lives on the player, not on the console.
            s_tour = p.StartCoroutine(PlayAll(p, all, gap, context));
            context?.AddString($"oly_fx: playing {all.Count} effects, {gap:0.#} s apart (oly_fx stop ends it)");
        }

        private static IEnumerator PlayAll(Player p, List<GameObject> all, float gap, Terminal context)
        {
            for (int i = 0; i < all.Count; i++)
            {
                if (!p) yield break;   // the owner went away
                GameObject fx = all[i] ? Effects.SelfCleaning(all[i].name) : null;
                if (!fx) fx = all[i];
                if (fx)
                {
                    UnityEngine.Object.Instantiate(fx, AimPoint(p), Quaternion.identity);
                    string line = $"oly_fx: {i + 1}/{all.Count} {all[i].name}";
                    context?.AddString(line);
                    Jotunn.Logger.LogInfo(line);
                    yield return new WaitForSeconds(gap);
                }
            }
            s_tour = null;
        }

        private static void StopTour(Terminal context)
        {
            if (s_tour != null && s_tourOwner) s_tourOwner.StopCoroutine(s_tour);
            bool was = s_tour != null;
            s_tour = null;
            s_tourOwner = null;
            if (context != null) context.AddString(was ? "oly_fx: stopped" : "oly_fx: nothing playing");
        }

        // The Mjolnir sky bolt, in style A or B, or its ground burst.
        private static void Bolt(Player p, string[] args, Terminal context)
        {
            string look = args.Length > 1 ? args[1].ToUpperInvariant() : null;
            bool ground = look == "GROUND";
            SkyBolt.Style? style = look == "A" ? SkyBolt.Style.A : look == "B" ? SkyBolt.Style.B : (SkyBolt.Style?)null;
            int count = args.Length > 2 && int.TryParse(args[2], out int c) ? Mathf.Clamp(c, 1, 6) : 1;
            if (look != null && !ground && style == null) { context?.AddString("oly_fx bolt [A|B|ground] [count]"); return; }
            if (ground ? !SkyBolt.Ground : !SkyBolt.Bolt(style ?? SkyBolt.Style.B)) { context?.AddString("oly_fx: the sky bolt effects were not built (see LogOutput.log)"); return; }
            Vector3 at = AimPoint(p);
            for (int i = 0; i < count; i++)
            {
                SkyBolt.Show(at + Ring(i, count, 2.5f), ground, thunderClap: i == 0, style);
            }
            string fired = ground ? "ground burst" : "style " + (style ?? SkyBolt.BoltStyle?.Value ?? SkyBolt.Style.B);
            context?.AddString($"oly_fx: sky bolt ({fired}) x{count} at {at}");
        }

        // The shockwave after a hit in its three looks. With a look number it shows that one; bare, it
        // shows all three, four seconds apart.
        private static void Shockwave(Player p, string[] args, Terminal context)
        {
            string setting = MjolnirShockwave.ImpactLook?.Value.ToString() ?? "-";
            string wind = StormWind.On ? "with the wind ring" : "no wind ring: \"Mjolnir / Storm wind effects\" is off";
            if (args.Length > 1)
            {
                if (!int.TryParse(args[1], out int n) || n < 1 || n > ImpactLooks.Length) { context?.AddString("oly_fx shockwave [1|2|3]   (1 RockBurst, 2 ShockRing, 3 LightningBurst)"); return; }
                MjolnirImpactLook look = ImpactLooks[n - 1];
                bool built = MjolnirShockwave.Show(look, AimPoint(p), YourHeading(p));
                string line = built ? $"oly_fx: Shockwave look {n} {look}, {wind}   (F1 \"Mjolnir - Shockwave / Impact look\" is {setting})"
                                    : $"oly_fx: the {look} look was not built (see LogOutput.log)";
                context?.AddString(line);
                Jotunn.Logger.LogInfo(line);
                return;
            }
            StopTour(null);
            s_tourOwner = p;
            s_tour = p.StartCoroutine(PlayLooks(p, context));
            context?.AddString($"oly_fx: the 3 Shockwave looks, {LookGap:0} s apart, {wind} (F1 \"Mjolnir - Shockwave / Impact look\" is {setting})");
        }

        private static IEnumerator PlayLooks(Player p, Terminal context)
        {
            for (int i = 0; i < ImpactLooks.Length; i++)
            {
                if (!p) yield break;
                bool built = MjolnirShockwave.Show(ImpactLooks[i], AimPoint(p), YourHeading(p));
                string line = $"oly_fx: Shockwave look {i + 1} {ImpactLooks[i]}{(built ? "" : " (not built)")}";
                context?.AddString(line);
                Jotunn.Logger.LogInfo(line);
                yield return new WaitForSeconds(LookGap);
            }
            s_tour = null;
        }

        private static void Landing(Player p, string[] args, Terminal context)
        {
            int count = args.Length > 1 && int.TryParse(args[1], out int c) ? Mathf.Clamp(c, 1, 6) : 1;
            Vector3 at = AimPoint(p);
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                any |= MjolnirThrown.ShowLanding(at + Ring(i, count, 2f));
            }
            string setting = MjolnirThrown.LandingEffect?.Value ?? true ? "on" : "off";
            context?.AddString(any ? $"oly_fx: Mjolnir landing flash and thud x{count} at {at}   (F1 \"Mjolnir - Throw / Landing flash and thud\" is {setting})"
                                   : "oly_fx: the landing effect was not built (see LogOutput.log)");
        }

        // The Draupnir blast in one of its looks (no argument: 1).
        private static void DraupnirFx(Player p, string[] args, Terminal context)
        {
            string look = args.Length > 1 ? args[1].ToLowerInvariant() : "1";
            Vector3 at = AimPoint(p);
            context?.AddString(DraupnirBlast.Show(at, look) ? $"oly_fx: Draupnir blast look '{look}' at {at}" : "oly_fx: the Draupnir blast look was not built (see LogOutput.log)");
        }

        // The Eye of the Storm's look at the crosshair: one part (rings, arc, clap, sound) or, with no
        // argument, a whole storm. The clap is previewed on its own, without the tour.
        private static void Eye(Player p, string[] args, Terminal context)
        {
            string whichEye = args.Length > 1 ? args[1].ToLowerInvariant() : "";
            if (whichEye.Length > 0 && Array.IndexOf(EyeParts, whichEye) < 0) { context?.AddString("oly_fx eye [rings|arc|clap|sound]   (no argument: a whole storm)"); return; }
            if (whichEye == "clap") { StopTour(null); MjolnirStormLook.PreviewClap(p, AimPoint(p), context); return; }
            if (!MjolnirStormLook.Built) { context?.AddString("oly_fx: the Eye of the Storm effects were not built (see LogOutput.log)"); return; }
            StopTour(null);
            s_tourOwner = p;
            s_tour = p.StartCoroutine(AsTour(MjolnirStormLook.Preview(p, AimPoint(p), whichEye, context)));   // runs until "oly_fx stop", not on top of the one before it
            context?.AddString("oly_fx: Eye of the Storm" + (whichEye.Length > 0 ? " (" + whichEye + ")" : "") + " at the crosshair (oly_fx stop ends it)");
        }

        private static IEnumerator AsTour(IEnumerator inner)   // runs a preview as the tour, clearing it when the preview ends
        {
            while (inner.MoveNext())
            {
                yield return inner.Current;
            }
            s_tour = null;
        }

        // With a number, shows each equipped weapon's per-level look at that level (clamped to a valid
        // level); without one, lists the level each equipped weapon is showing.
        private static void Look(Player p, string[] args, Terminal context)
        {
            OlyQualityLook[] looks = p.GetComponentsInChildren<OlyQualityLook>();
            if (looks.Length == 0) { context?.AddString("oly_fx look: none of your equipped weapons has per-level looks"); return; }
            if (args.Length < 2 || !int.TryParse(args[1], out int q))
            {
                foreach (OlyQualityLook l in looks)
                {
                    context?.AddString($"  {l.m_key}: showing level {l.ShownQuality} ({(l.transform.parent ? l.transform.parent.name : "-")})");
                }
                context?.AddString("oly_fx look 1-4 previews a level until you re-equip");
                return;
            }
            q = Quality.Clamp(q);
            foreach (OlyQualityLook l in looks)
            {
                l.Apply(q);
            }
            context?.AddString(QualityLooks.Enabled
                ? $"oly_fx look: showing level {q} on {looks.Length} weapon copies (until re-equipped)"
                : "oly_fx look: \"Looks / Upgrade looks\" is off (F1), so every level looks like level 1");
        }

        // `count` effects in a small ring, so they don't all land inside one another.
        private static Vector3 Ring(int i, int count, float radius)
        {
            if (count <= 1) return Vector3.zero;
            return Quaternion.Euler(0f, 360f * i / count, 0f) * Vector3.forward * radius;
        }

        // Where the player is looking: the first thing in the way, or four metres ahead when nothing is.
        private static Vector3 AimPoint(Player p)
        {
            Transform cam = GameCamera.instance ? GameCamera.instance.transform : null;
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            if (cam && Physics.Raycast(cam.position, cam.forward, out RaycastHit hit, 40f, mask, QueryTriggerInteraction.Ignore))
            {
                return hit.point;
            }
            return p.transform.position + p.transform.forward * 4f;
        }
    }
}
