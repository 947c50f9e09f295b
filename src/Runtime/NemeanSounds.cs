/*
 * Plays game sounds for the fist's attack moments. Each named moment maps to a game SFX prefab.
 * Build clones that prefab once per name, level and length, rescales it, caps its range, arms a
 * timed self-destruct and caches it. Play instantiates the cached copy at a point. Track is ticked
 * every frame with the attack state and fires moments when an attack starts, an age threshold is
 * crossed, or a head goes out or comes home. Command edits the Moment table live, so later Play
 * calls pick up the new take, volume or length.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Each thing the fist does, as a game sound. Every moment has three
    // takes to choose from, in code rather than a SFX asset, so no new
    // resource is needed. Tune an ear live with:
    //   oly_tune nemean sound <moment> <A|B|C|off|sfx_name|play|vol|len>
    internal static class NemeanSounds
    {
        /// <summary>
        /// One tunable slot. Command changes Pick, Volume and Length in place, and Play reads them
        /// on every call.
        /// </summary>
        private sealed class Moment
        {
            public string Name, What;
            public string[] Takes;          // A, B, C
            public string Pick;             // "A","B","C","off", or an sfx_ name
            public float Volume;
            public float Length;            // 0 = the whole sound
        }

        /// <summary>
        /// The most a clone's AudioSource.maxDistance can be. Sources already shorter keep their
        /// own range.
        /// </summary>
        private const float Range = 40f;
        /// <summary>
        /// The fade-out time used when Length trims a sound. It is also added to the self-destruct
        /// timeout.
        /// </summary>
        private const float Fade = 0.25f;

        /// <summary>
        /// Find matches these names exactly and case-sensitively. Moments built without a pick
        /// default to take A, and "growl" starts silent.
        /// </summary>
        private static readonly Moment[] Moments = new[]
        {
            M("out", "a head leaves its fist",
              0.6f, 0.5f, "sfx_frozenking_chainflurry_fly", "sfx_grapplinghook_fire",
              "sfx_frozenking_chainflurry_chain", pick: "B"),
            M("home", "a head snaps back into its gauntlet",
              0.6f, 0f, "sfx_grapplinghook_reload", "sfx_fist_metal_blocked", "sfx_metal_blocked"),
            M("drop", "put away: a dropped head hits the ground",
              0.5f, 0f, "sfx_fist_metal_blocked", "sfx_metal_blocked", "sfx_grapplinghook_hit"),
            M("rattle", "Lion smash wind-up, slack chains",
              0.6f, 1f, "sfx_frozenking_idle_chained", "sfx_frozenking_chainflurry_start",
              "sfx_frozenking_intro_chainpressure", pick: "C"),
            M("whip", "Lion smash heads whip over the top",
              0.8f, 0.6f, "sfx_frozenking_frozenspark_whip", "sfx_frozenking_chainflurry_chain",
              "sfx_battleaxe_swing_wosh", pick: "B"),
            M("land", "Lion smash heads hit the ground",
              0.8f, 0f, "sfx_frozenking_punchaoe_chain_end", "sfx_frozenking_spikerain_chain",
              "sfx_grapplinghook_hit", pick: "C"),
            M("pull", "a haul: smash hauls, anchor pull, Rebound rip",
              1.5f, 1f, "sfx_grapplinghook_pull", "sfx_frozenking_attackmelee_single_chainback",
              "sfx_frozenking_charge_chainback"),
            M("bite", "the anchor's head bites in",
              0.8f, 0f, "sfx_grapplinghook_hit", "sfx_frozenking_charge_doublehookup",
              "sfx_frozenking_punchaoe_chain_start"),
            M("growl", "a lion's growl as Lion smash starts",
              0.7f, 1.2f, "sfx_bear_idle", "sfx_wolf_alerted", "sfx_fenring_alerted", pick: "off"),
        };

        /// <summary>
        /// Argument order is volume, then length, then the three takes.
        /// </summary>
        private static Moment M(string name, string what, float vol, float len,
                                string a, string b, string c, string pick = "A")
        {
            return new Moment { Name = name, What = what, Takes = new[] { a, b, c },
                                Pick = pick, Volume = vol, Length = len };
        }

        private static Moment Find(string name)
        {
            return Moments.FirstOrDefault(m => m.Name == name);
        }

        /// <summary>
        /// Any Pick other than A, B, C or off is used as a literal prefab name, which is how an
        /// sfx_ name set by Command gets played.
        /// </summary>
        private static string BaseName(Moment m)
        {
            switch (m.Pick)
            {
                case "A": return m.Takes[0];
                case "B": return m.Takes[1];
                case "C": return m.Takes[2];
                case "off": return null;
                default: return m.Pick;
            }
        }

        /// <summary>
        /// s_built is keyed by name, volume and length to two decimals, so 0.6 and 0.604 share one
        /// clone. s_bad is keyed by base name only: one failed build refuses that sound at every
        /// volume and length until Command picks it again.
        /// </summary>
        private static readonly Dictionary<string, GameObject> s_built = new Dictionary<string, GameObject>();
        private static readonly HashSet<string> s_bad = new HashSet<string>();

        /// <summary>
        /// A length of -1 means use the moment's own Length, 0 plays the whole sound, and a
        /// positive value trims it. Returns the instance so callers can fade it, or null when the
        /// moment is off, unknown, unusable or throws.
        /// </summary>
        internal static GameObject Play(string moment, Vector3 at, Transform follow = null, float length = -1f)
        {
            try
            {
                var m = Find(moment);
                string baseName = m != null ? BaseName(m) : null;   // "off" and no match both play nothing
                if (baseName == null) return null;
                // m is non-null here, because baseName is only non-null when Find matched.
                var proto = Build(baseName, m.Volume, length >= 0f ? length : m.Length);
                if (!proto) return null;
                var go = UnityEngine.Object.Instantiate(proto, at, Quaternion.identity);
                // worldPositionStays keeps the sound at `at` while it moves with the follow
                // transform. A follow object that is inactive in the hierarchy is ignored.
                if (follow && follow.gameObject.activeInHierarchy)
                    go.transform.SetParent(follow, true);
                if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                    Jotunn.Logger.LogInfo("nemean sound " + moment + " (" + m.Pick + ": " + baseName + ")");
                return go;
            }
            catch (Exception e)
            {
                // Every failure is logged and swallowed, so a sound problem never breaks the
                // attack code that called Play.
                Jotunn.Logger.LogWarning("nemean sound " + moment + ": " + e.Message);
                return null;
            }
        }

        // A sound that runs its own length: fade its clips out now, over
        // at least 0.15 s.
        internal static void FadeOut(GameObject go)
        {
            // Unity's bool check also fails for destroyed objects, so an instance already freed by
            // TimedDestruction is skipped.
            if (!go) return;
            foreach (var z in go.GetComponentsInChildren<ZSFX>())
            {
                if (z.m_fadeOutDuration < 0.15f) z.m_fadeOutDuration = 0.15f;
                z.FadeOut();
            }
        }

        // One strip per (sound, level, length), cached. The cloned prefab
        // loses its network parts first, and TimedDestruction frees it
        // once the sound is over.
        private static GameObject Build(string baseName, float volume, float length)
        {
            // Example key: "sfx_grapplinghook_pull|1.50|1.00".
            var key = string.Format(CultureInfo.InvariantCulture,
                "{0}|{1:0.00}|{2:0.00}", baseName, volume, length);
            if (s_built.TryGetValue(key, out GameObject proto)) return proto;
            if (s_bad.Contains(baseName)) return null;

            string why = null;
            var boss = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            // A non-null `why` means rejection; it is the reason logged below.
            why = boss ? Effects.Unsafe(boss) : "not in the game";
            if (why == null)
            {
                var clone = PrefabManager.Instance.CreateClonedPrefab(
                    "OLY_nsfx_" + s_built.Count, boss);
                if (clone)
                {
                    DestroyParts(clone);
                    foreach (var sfx in clone.GetComponentsInChildren<ZSFX>(true))
                    {
                        // Rescaling keeps the ratio of min to max. For example, min 0.8 and max
                        // 1.0 at volume 0.6 give a scale of 0.6, so min becomes 0.48 and max 0.6.
                        // If both are zero, both are set flat to the volume.
                        float before = Mathf.Max(sfx.m_minVol, sfx.m_maxVol);
                        float scale = before > 0.0001f ? volume / before : 0f;
                        sfx.m_minVol = scale > 0f ? sfx.m_minVol * scale : volume;
                        sfx.m_maxVol = scale > 0f ? sfx.m_maxVol * scale : volume;
                        // No cap on clips playing at once.
                        sfx.m_maxConcurrentSources = 0;
                        sfx.m_closedCaptionToken = "";
                        sfx.m_fadeInDuration = 0f;
                        // With a length, each clip starts fading on its own after that many
                        // seconds, over Fade. A length of 0 lets the clip play out.
                        if (length > 0f)
                        {
                            sfx.m_fadeOutOnAwake = true;
                            sfx.m_fadeOutDelay = length;
                            sfx.m_fadeOutDuration = Fade;
                        }
                    }
                    // The range is capped, whatever the asset's own.
                    foreach (var src in clone.GetComponentsInChildren<AudioSource>(true))
                        src.maxDistance = Mathf.Min(src.maxDistance, Range);
                    float wall = Effects.StartAtOnce(clone, false, baseName);
                    var clean = clone.GetComponent<TimedDestruction>() ??
                                clone.AddComponent<TimedDestruction>();
                    // Trimmed: 0.5 s becomes 0.5 + 0.25 + 0.1 = 0.85 s. Whole: the asset's
                    // timeout, or 3 s if it has none, minus the value returned above, but never
                    // under 1 s. For example, no timeout and 0.5 returned gives 2.5 s.
                    clean.m_timeout = length > 0f ? length + Fade + 0.1f
                        : Mathf.Max(1f, (clean.m_timeout > 0f ? clean.m_timeout : 3f) - wall);
                    // Each instance starts its own countdown when it is instantiated.
                    clean.m_triggerOnAwake = true;
                    // The finished clone is checked again. A rejected clone is destroyed at once
                    // and never cached.
                    why = Effects.Unsafe(clone);
                    if (why == null) proto = clone; else UnityEngine.Object.DestroyImmediate(clone);
                }
                else why = "can't be copied";
            }
            if (!proto)
            {
                // Recording the failure makes later calls for this sound return at once, with this
                // warning logged only once.
                s_bad.Add(baseName);
                Jotunn.Logger.LogWarning("nemean sound: " + baseName + " can't be used (" + why + ")");
            }
            else s_built[key] = proto;
            return proto;
        }

        private static void DestroyParts(GameObject go)
        {
            // Removes every ZSyncTransform and ZNetView, including those on inactive children.
            foreach (var sync in go.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(sync);
            foreach (var net in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(net);
        }

        // ---------- oly_tune ----------

        internal static string Command(string[] a)
        {
            // a[0] is the moment and a[1] the action. With no arguments, the whole table is
            // listed.
            if (a.Length == 0) return List();
            var m = Find(a[0]);
            if (m == null) return "moments: " + string.Join(", ", Moments.Select(x => x.Name)) + "\n" + List();
            if (a.Length == 1) return Line(m);
            string what = a[1];
            if (what == "play")
            {
                var p = Player.m_localPlayer;
                if (!p) return "no player";
                Play(m.Name, p.GetCenterPoint() + p.transform.forward * 1.5f);
                return "playing " + Line(m);
            }
            // A comma is accepted as the decimal mark, so "1,5" becomes 1.5. Volume is clamped to
            // 0–2 and length to 0–5. A number that fails to parse falls through and ends at the
            // usage text.
            if ((what == "vol" || what == "len") && a.Length >= 3 &&
                float.TryParse(a[2].Replace(',', '.'), NumberStyles.Float,
                               CultureInfo.InvariantCulture, out float v))
            {
                if (what == "vol") m.Volume = Mathf.Clamp(v, 0f, 2f);
                else m.Length = Mathf.Clamp(v, 0f, 5f);
                return Line(m);
            }
            // A single letter is upper-cased, so "b" picks take B. Longer words are kept as typed;
            // the sfx_ prefix is matched case-insensitively but the name is stored unchanged.
            string pick = what.Length == 1 ? what.ToUpperInvariant() : what;
            if (pick == "A" || pick == "B" || pick == "C" || pick == "off" || pick.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
            {
                m.Pick = pick;
                // Clearing the failure mark lets a sound that once failed be built again.
                s_bad.Remove(pick);
                return Line(m);
            }
            return "oly_tune nemean sound <moment> A|B|C|off|<sfx name>|play|vol <0-2>|len <s, 0 = whole sound>";
        }

        private static string Line(Moment m)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0} = {1} ({2})  vol {3:0.00}  len {4}  [A {5} | B {6} | C {7}]  - {8}",
                m.Name, m.Pick, BaseName(m) ?? "silent", m.Volume,
                m.Length > 0f ? m.Length.ToString("0.00", CultureInfo.InvariantCulture) + " s" : "whole",
                m.Takes[0], m.Takes[1], m.Takes[2], m.What);
        }

        private static string List()
        {
            // The table lives only in static fields, so tuning is lost when the game restarts.
            var sb = new System.Text.StringBuilder("nemean sounds (live, not saved):");
            foreach (var m in Moments) sb.Append('\n').Append(Line(m));
            return sb.ToString();
        }

        // Follows the fists' state frame by frame and plays each moment
        // as it is reached.
        internal sealed class Track
        {
            /// <summary>
            /// Hysteresis on head extension: a head counts as out above 0.35 and as home below
            /// 0.06, so values in between never retrigger. HomeAt also delays the kind 5 pull past
            /// RipAt.
            /// </summary>
            private const float OutAt = 0.35f;
            private const float HomeAt = 0.06f;

            private int _kind;
            private bool _whipped;
            /// <summary>
            /// _kind and _shot detect a new attack. A different kind, or a start time moved by more
            /// than 0.05, counts as new.
            /// </summary>
            private float _shot = -1f;
            /// <summary>
            /// -1 means no age has been seen yet, so a threshold at or below the first age seen
            /// fires on the first tick.
            /// </summary>
            private float _lastAge = -1f;
            private readonly bool[] _out = new bool[2];
            /// <summary>
            /// Live pull instances, kept so they can be faded when the attack ends or a head comes
            /// home.
            /// </summary>
            private readonly List<GameObject> _pulls = new List<GameObject>();

            internal void Tick(int kind, float age, float start, float outR, float outL,
                               Transform headR, Transform headL, Vector3 handR, Vector3 handL, bool whipping)
            {
                // Same kind with starts of 10.00 and then 10.03 is one attack; a start of 10.10 is
                // a new one.
                if (kind != 0 && (kind != _kind || Mathf.Abs(start - _shot) > 0.05f))
                {
                    // A new attack has started.
                    _shot = start;
                    _kind = kind;
                    // Resetting these lets every threshold and the whip fire again for the new
                    // attack.
                    _lastAge = -1f;
                    _whipped = false;
                    var hands = (handR + handL) * 0.5f;
                    if (kind == 2)
                    {
                        Play("growl", hands);
                        Play("rattle", hands);
                    }
                    else if (kind == 7)
                    {
                        Play("land", Mid(headR, headL, hands));
                    }
                }
                else if (kind == 0)
                {
                    _kind = 0;
                }

                // The whip plays once per attack, on the first tick that reports whipping.
                if (kind == 2 && whipping && !_whipped)
                {
                    _whipped = true;
                    Play("whip", (handR + handL) * 0.5f);
                }
                else if (kind == 7)
                {
                    // The pull fires as the age crosses the first pull start from NemeanPoses.
                    if (Crossed(age, NemeanPoses.SmashPullStarts().First()))
                        Pull(Mid(headR, headL, (handR + handL) * 0.5f), null);
                }
                else if (kind == 6)
                {
                    // Kind 6 plays the bite at age 0.15, then the pull from the right hand at
                    // 0.18.
                    if (Crossed(age, 0.15f))
                        Play("bite", headR ? headR.position : handR);
                    if (Crossed(age, 0.18f))
                        Pull(handR, null);
                }
                else if (kind == 5 && Crossed(age, NemeanRig.RipAt() + HomeAt))
                {
                    // This pull follows the right head, so it moves with the head.
                    Pull(headR ? headR.position : handR, headR);
                }

                bool smash = kind == 2 || kind == 7;
                // Edges are checked on every tick, kind 0 included, so heads coming back after an
                // attack still play "home". Kinds 2 and 7 suppress "out".
                Edge(0, outR, smash, headR, handR);
                Edge(1, outL, smash, headL, handL);
                // Ending an attack fades any pull still playing.
                if (kind == 0) StopPulls();
                _lastAge = kind == 0 ? -1f : age;
            }

            private bool Crossed(float age, float t)
            {
                // Fires once per threshold because _lastAge advances each tick. For example, with
                // _lastAge 0.14, age 0.16 and t 0.15 it is true; on the next tick 0.16 < 0.15 is
                // false.
                return _lastAge < t && age >= t;
            }

            private void Pull(Vector3 at, Transform follow)
            {
                // Drops instances TimedDestruction has already freed.
                _pulls.RemoveAll(g => !g);
                var go = Play("pull", at, follow);
                if (go) _pulls.Add(go);
            }

            private void StopPulls()
            {
                if (_pulls.Count == 0) return;
                foreach (var go in _pulls) FadeOut(go);
                _pulls.Clear();
            }

            private void Edge(int k, float o, bool smash, Transform head, Vector3 hand)
            {
                if (!_out[k] && o > OutAt)
                {
                    _out[k] = true;
                    if (!smash) Play("out", hand, head);
                }
                else if (_out[k] && o < HomeAt)
                {
                    _out[k] = false;
                    Play("home", hand);
                    // A head coming home fades every tracked pull, not only that head's.
                    StopPulls();
                }
            }

            private static Vector3 Mid(Transform a, Transform b, Vector3 fallback)
            {
                // If either head is missing, the given point is used instead.
                if (!a || !b) return fallback;
                return (a.position + b.position) * 0.5f;
            }
        }
    }
}
