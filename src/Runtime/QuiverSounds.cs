/*
 * Plays the quiver's two sound cues and serves the console command that tunes them. Play checks
 * the matching config switch, resolves the moment's chosen take through BaseName, sizes it with
 * VolumeOf and asks Build for a network-free clone, which it spawns under the given transform.
 * Build shares two static sets: clones already built, keyed by sound, volume and length, and sound
 * names already found unusable. Command edits the static moments in place, so changes last only
 * for the session, and a fresh sfx_ pick is cleared from the unusable set so it is tried again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The two quiver sounds — the rune chime, and the click when the arrows are switched by
    /// hand. Both live in <see cref="Moments"/> and are chosen by name (<c>oly_tune quiver
    /// sound &lt;name&gt; &lt;A|B|C|off|sfx_name|play&gt;</c>). The default is take A; a moment
    /// without its own volume is sized at play time to sit just below the bow draw.
    /// </summary>
    internal static class QuiverSounds
    {
        /// <summary>
        /// Upper bound, in world units, on each clone's AudioSource maxDistance; a source that is
        /// already shorter keeps its own distance.
        /// </summary>
        private const float Range = 5f;
        /// <summary>
        /// Seconds of fade-out after a moment's length runs out; it is also added to the clone's
        /// lifetime.
        /// </summary>
        private const float Fade = 0.2f;
        /// <summary>
        /// Share of the bow draw's loudest volume, used for a moment without its own volume; a draw
        /// peak of 0.8 gives 0.56.
        /// </summary>
        private const float BelowDraw = 0.7f;
        /// <summary>
        /// Volume used when no bow draw level could be read, that is when the peak is 0.0001 or
        /// less.
        /// </summary>
        private const float Fallback = 0.5f;

        internal const string SwitchKey = "oly_quiver_sw";

        /// <summary>
        /// Counts calls to Switched.
        /// </summary>
        internal static int MySwitches;

        /// <summary>
        /// Both moments start on take A; Command changes these entries in place, so a tuning is
        /// used by every later Play and is gone on restart.
        /// </summary>
        static readonly Moment[] Moments =
        {
            M("chime", "the runes wake (Talon Bow in the hands)",
                "sfx_weapons_nature_enable", "sfx_weapons_lightning_enable", "sfx_weapons_blood_enable", 0.47f),
            M("switch", "an arrow switch by hand (key / controller)",
                "sfx_drop", "sfx_pickable_pick", "sfx_bones_pick"),
        };

        /// <summary>
        /// Built clones, keyed as name|volume|length with two decimals each, so volumes 0.471 and
        /// 0.474 share one clone.
        /// </summary>
        static readonly Dictionary<string, GameObject> s_built = new Dictionary<string, GameObject>();
        /// <summary>
        /// Sound names that failed once; Build returns null for them at once, whatever the volume
        /// or length, until Command picks that name again.
        /// </summary>
        static readonly HashSet<string> s_bad = new HashSet<string>();
        /// <summary>
        /// Loudest bow-draw volume, read once; -1 means not read yet, 0 means the draw prefab was
        /// missing or silent.
        /// </summary>
        static float s_drawLoud = -1f;

        sealed class Moment
        {
            public string Name;
            public string What;
            public string[] Takes;
            public string Pick;
            public float Length;
            /// <summary>Negative: size to stay below the bow's own draw sound.</summary>
            public float Volume = -1f;
        }

        /// <summary>
        /// Takes are stored in the order A, B, C and the pick starts at A; with no volume given, -1
        /// sizes the moment against the bow draw.
        /// </summary>
        static Moment M(string name, string what, string a, string b, string c, float volume = -1f)
        {
            return new Moment { Name = name, What = what, Takes = new[] { a, b, c }, Pick = "A", Volume = volume };
        }

        /// <summary>
        /// Plays nothing itself; it only counts the switch and notifies QuiverWorn.
        /// </summary>
        internal static void Switched()
        {
            MySwitches++;
            QuiverWorn.Changed();
        }

        /// <summary>
        /// Exact, case-sensitive name match; null when no moment has that name, a case both Play
        /// and Command handle.
        /// </summary>
        static Moment Find(string name)
        {
            return Moments.FirstOrDefault(m => m.Name == name);
        }

        /// <summary>"A"/"B"/"C" → that take; "off" → nothing; anything else is the take itself.</summary>
        static string BaseName(Moment m)
        {
            switch (m.Pick)
            {
                case "A": return m.Takes[0];
                case "B": return m.Takes[1];
                case "C": return m.Takes[2];
                case "off": return null;
                // A custom pick set through Command, such as an sfx_ name, is used directly as the
                // prefab name.
                default: return m.Pick;
            }
        }

        static float VolumeOf(Moment m)
        {
            // An explicit volume, from M or from Command's vol, wins over the draw-based size.
            if (m.Volume >= 0f)
            {
                return m.Volume;
            }
            if (s_drawLoud < 0f)
            {
                // Set to 0 before the lookup, so a missing bow prefab is not searched for again on
                // every call.
                s_drawLoud = 0f;
                GameObject bow = PrefabManager.Cache.GetPrefab<GameObject>("sfx_bow_draw");
                if (bow)
                {
                    foreach (ZSFX z in bow.GetComponentsInChildren<ZSFX>(true))
                    {
                        // Takes the highest min or max volume over every ZSFX in the prefab,
                        // inactive children included.
                        s_drawLoud = Mathf.Max(s_drawLoud, z.m_minVol, z.m_maxVol);
                    }
                }
            }
            // A tiny or zero peak counts as unreadable and falls back to 0.5.
            return s_drawLoud > 0.0001f ? s_drawLoud * BelowDraw : Fallback;
        }

        /// <summary>One clip at the wearer's feet, following him.</summary>
        internal static void Play(string moment, Transform at)
        {
            // Unity's null check, so a destroyed transform also counts as missing.
            if (!at)
            {
                return;
            }
            // Each sound has its own config switch; off silences it.
            BepInEx.Configuration.ConfigEntry<bool> sw =
                moment == "chime" ? QuiverCfg.RuneSound :
                moment == "switch" ? QuiverCfg.SwitchSound : null;
            // A moment other than chime or switch has no config switch and is never silenced here.
            if (sw != null && !sw.Value)
            {
                return;
            }
            // Any failure below is logged as a warning and the cue is skipped, so no exception
            // reaches the caller.
            try
            {
                Moment m = Find(moment);
                // A pick of off resolves to a null base name, and the moment stays silent.
                string baseName = m == null ? null : BaseName(m);
                if (baseName == null)
                {
                    return;
                }
                // VolumeOf is evaluated on every play, so a later vol setting selects a different
                // cached clone.
                GameObject prefab = Build(baseName, VolumeOf(m), m.Length);
                if (!prefab)
                {
                    return;
                }
                // Parented under the wearer so the sound moves with him.
                GameObject clip = UnityEngine.Object.Instantiate(prefab, at.position, Quaternion.identity);
                // worldPositionStays keeps the clip at the spawn point while it becomes a child of
                // the wearer.
                clip.transform.SetParent(at, true);
            }
            catch (Exception ex)
            {
                Logger.LogWarning("quiver sound " + moment + ": " + ex.Message);
            }
        }

        /// <summary>A network-free clone of the chosen sound, scaled to the volume, its range
        /// capped and, with a length, cut short by a fade. Cached per sound, volume and length;
        /// a sound that can't be used is remembered and skipped.</summary>
        static GameObject Build(string baseName, float volume, float length)
        {
            // Key example: sfx_drop at volume 0.56 and length 0 gives sfx_drop|0.56|0.00.
            string key = baseName + "|" + volume.ToString("0.00", CultureInfo.InvariantCulture) +
                         "|" + length.ToString("0.00", CultureInfo.InvariantCulture);
            GameObject cached;
            if (s_built.TryGetValue(key, out cached))
            {
                return cached;
            }
            if (s_bad.Contains(baseName))
            {
                return null;
            }

            GameObject result = null;
            GameObject direct = PrefabManager.Cache.GetPrefab<GameObject>(baseName);
            // Effects.Unsafe returns null for a usable prefab, otherwise a reason, which ends up
            // in the warning below.
            string why = direct ? Effects.Unsafe(direct) : "not in the game";
            if (why == null)
            {
                GameObject clone = PrefabManager.Instance.CreateClonedPrefab(
                    "OLY_qsfx_" + s_built.Count.ToString(CultureInfo.InvariantCulture), direct);
                if (clone)
                {
                    // Network sync and view components are removed, so the clone has no network
                    // parts; Play only ever spawns it locally.
                    foreach (ZSyncTransform z in clone.GetComponentsInChildren<ZSyncTransform>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(z);
                    }
                    foreach (ZNetView n in clone.GetComponentsInChildren<ZNetView>(true))
                    {
                        UnityEngine.Object.DestroyImmediate(n);
                    }
                    foreach (ZSFX s in clone.GetComponentsInChildren<ZSFX>(true))
                    {
                        // Both ends are scaled by one factor, so the take keeps its spread and its
                        // loudest end lands on the target: min 0.4, max 0.8 and target 0.56 give k
                        // 0.7, then 0.28 and 0.56. A silent take gets the target as both ends.
                        float baseLoud = Mathf.Max(s.m_minVol, s.m_maxVol);
                        float k = baseLoud > 0.0001f ? volume / baseLoud : 0f;
                        s.m_minVol = k > 0f ? s.m_minVol * k : volume;
                        s.m_maxVol = k > 0f ? s.m_maxVol * k : volume;
                        s.m_maxConcurrentSources = 0;
                        s.m_closedCaptionToken = "";         // no subtitle
                        s.m_fadeInDuration = 0f;
                        // With a length, the sound fades out after that many seconds, over Fade;
                        // length 0 plays the whole sound.
                        if (length > 0f)
                        {
                            s.m_fadeOutOnAwake = true;
                            s.m_fadeOutDelay = length;
                            s.m_fadeOutDuration = Fade;
                        }
                    }
                    foreach (AudioSource a in clone.GetComponentsInChildren<AudioSource>(true))
                    {
                        a.maxDistance = Mathf.Min(a.maxDistance, Range);
                    }
                    // The wait returned here is taken off the default lifetime below.
                    float wait = Effects.StartAtOnce(clone, false, baseName);
                    TimedDestruction kill = clone.GetComponent<TimedDestruction>() ??
                                            clone.AddComponent<TimedDestruction>();
                    // A cut sound lives length + Fade + 0.1 s, so 1.5 s gives 1.8 s; a whole sound
                    // keeps the prefab's timeout (3 s if it has none) less the wait, but never
                    // less than 1 s.
                    kill.m_timeout = length > 0f ? length + Fade + 0.1f :
                        Mathf.Max(1f, (kill.m_timeout > 0f ? kill.m_timeout : 3f) - wait);
                    kill.m_triggerOnAwake = true;
                    // The finished clone is checked once more; one that fails is destroyed, and
                    // its name is marked bad below.
                    why = Effects.Unsafe(clone);
                    if (why != null)
                    {
                        UnityEngine.Object.DestroyImmediate(clone);
                        clone = null;
                    }
                }
                else
                {
                    why = "can't be copied";
                }
                result = clone;
            }

            if (!result)
            {
                s_bad.Add(baseName);
                Logger.LogWarning("quiver sound: " + baseName + " can't be used (" + why + ")");
                return null;
            }
            s_built[key] = result;
            return result;
        }

        /// <summary>
        /// With no arguments it lists every moment; an unknown moment name prints the valid names
        /// and then the same list.
        /// </summary>
        internal static string Command(string[] a)
        {
            if (a.Length == 0)
            {
                return List();
            }
            Moment m = Find(a[0]);
            if (m == null)
            {
                return "moments: " + string.Join(", ", Moments.Select(x => x.Name)) + "\n" + List();
            }
            if (a.Length == 1)
            {
                return Line(m);
            }
            string what = a[1];
            if (what == "play")
            {
                Player p = Player.m_localPlayer;
                if (!p)
                {
                    return "no player";
                }
                Play(m.Name, p.transform);
                return "playing " + Line(m);
            }
            float f;
            // vol and len accept a comma as the decimal mark; vol is clamped to 0–2, and len to
            // 0–5 seconds, where 0 means the whole sound.
            if ((what == "vol" || what == "len") && a.Length >= 3 &&
                float.TryParse(a[2].Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out f))
            {
                if (what == "vol")
                {
                    m.Volume = Mathf.Clamp(f, 0f, 2f);
                }
                else
                {
                    m.Length = Mathf.Clamp(f, 0f, 5f);
                }
                return Line(m);
            }
            // A single letter is upper-cased, so a, b and c pick takes; longer words stay as
            // typed, so only lowercase off turns a sound off.
            string name = what.Length == 1 ? what.ToUpperInvariant() : what;
            // Any name that starts with sfx_, in any case, is accepted; whether the sound exists
            // is only found out when Build first tries it.
            if (name == "A" || name == "B" || name == "C" || name == "off" || name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase))
            {
                m.Pick = name;
                // Clears an earlier failure of this name so the new pick is tried afresh.
                s_bad.Remove(name);
                return Line(m);
            }
            return "oly_tune quiver sound <moment> A|B|C|off|<sfx name>|play|vol <0-2>|len <s, 0 = whole sound>";
        }

        static string Line(Moment m)
        {
            // Shows the pick, its resolved sound or silent, the volume in use and whether it
            // follows the bow draw, the length or whole, and the three takes; VolumeOf may trigger
            // the one-time bow lookup.
            return string.Format(CultureInfo.InvariantCulture, "{0} = {1} ({2})  vol {3:0.00}{4}  len {5}  [A {6} | B {7} | C {8}]  - {9}",
                m.Name, m.Pick, BaseName(m) ?? "silent",
                VolumeOf(m), m.Volume < 0f ? " (below the bow draw)" : "",
                m.Length > 0f ? m.Length.ToString("0.00", CultureInfo.InvariantCulture) + " s" : "whole",
                m.Takes[0], m.Takes[1], m.Takes[2], m.What);
        }

        static string List()
        {
            StringBuilder sb = new StringBuilder("quiver sounds (live, not saved):");
            foreach (Moment m in Moments)
            {
                sb.Append('\n').Append(Line(m));
            }
            return sb.ToString();
        }
    }
}
