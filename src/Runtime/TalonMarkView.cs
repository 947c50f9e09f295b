/*
 * Keeps a rune and a mark object floating over each marked non-player character near the camera.
 * Tick is throttled to run every 0.25 s. It drops entries that lost their mark or went out of
 * reach, updates the rest from the mark's end time and kind on the character's ZDO, then adds
 * newly marked characters. The first exception turns the display off for good and removes
 * everything it made.
 */
using System;
using System.Collections.Generic;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // <summary>Shows a rune over marked characters near the camera, on every machine. Polled every
    // Interval from the mark's record on each character's ZDO; a refreshed mark pops the rune
    // again.</summary>
    internal static class TalonMarkView
    {
        /// <summary>
        /// Entries are added within 80 m but dropped only beyond about 87.6 m (the square root of
        /// 1.2, times 80), so a character near the edge does not flicker.
        /// </summary>
        private const float Range = 80f;
        private const float Interval = 0.25f;
        /// <summary>
        /// Limits additions only; existing entries are never evicted to make room.
        /// </summary>
        private const int Cap = 32;

        private const string MarkObj = "talon_mark.obj";

        /// <summary>
        /// Either field may be null: MakeRune returns null when the rune is scaled off or no mesh
        /// exists, and Make can fail.
        /// </summary>
        private sealed class Entry
        {
            public OlyTalonRune Rune;
            public OlyTalonMarkX X;
        }

        private static readonly Dictionary<Character, Entry> s_marks = new Dictionary<Character, Entry>();
        /// <summary>
        /// Removals are collected first because the dictionary cannot change while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<Character> s_gone = new List<Character>();
        private static float s_next;
        /// <summary>
        /// -1 means the layer mask has not been looked up yet.
        /// </summary>
        private static int s_blockMask = -1;

        private static Mesh s_mesh;
        private static Material[] s_mats;
        /// <summary>
        /// Set before loading, so a failed load is not retried; runes then come out null.
        /// </summary>
        private static bool s_built;
        private static bool s_failed;

        public static void Tick()
        {
            if (s_failed || Time.time < s_next)
            {
                return;
            }
            // The next run is scheduled before any work, so even an early return waits a full
            // Interval.
            s_next = Time.time + Interval;

            try
            {
                Camera cam = Utils.GetMainCamera();
                // Without a camera, a network or the loaded bow, all runes are removed.
                if (cam == null || ZNet.instance == null || TalonBow.ItemPrefab == null)
                {
                    if (s_marks.Count > 0)
                    {
                        ClearAll();
                    }
                    return;
                }
                Vector3 eye = cam.transform.position;
                long now = ZNet.instance.GetTime().Ticks;

                // 1) Drop those no longer marked or out of reach (with some slack over Range).
                s_gone.Clear();
                foreach (KeyValuePair<Character, Entry> kv in s_marks)
                {
                    Character ch = kv.Key;
                    // A destroyed character compares equal to null here and is dropped.
                    if (ch == null || !TalonMark.IsMarked(ch) ||
                        (ch.transform.position - eye).sqrMagnitude > Range * Range * 1.2f)
                    {
                        s_gone.Add(ch);
                    }
                }
                foreach (Character ch in s_gone)
                {
                    Entry e;
                    if (s_marks.TryGetValue(ch, out e))
                    {
                        Destroy(e);
                    }
                    s_marks.Remove(ch);
                }

                // 2) Those kept: a pop when the mark was refreshed, then kind and visibility.
                foreach (KeyValuePair<Character, Entry> kv in s_marks)
                {
                    OlyTalonMarkX x = kv.Value.X;
                    // A mark object that failed to be made is retried each tick and pops when it
                    // finally appears.
                    if (x == null)
                    {
                        x = kv.Value.X = OlyTalonMarkX.Make(kv.Key);
                        if (x == null)
                        {
                            continue;
                        }
                        x.m_until = Until(kv.Key);
                        x.Pop();
                    }
                    long until = Until(kv.Key);
                    // 5,000,000 ticks of 100 ns each make half a second; a refresh that moves the
                    // end from T to T + 10 s pops the rune.
                    if (until > x.m_until + 5000000L) // more than half a second later: refreshed
                    {
                        x.Pop();
                    }
                    x.m_until = until;
                    x.SetRing(TalonMark.HasRing(kv.Key), false);
                    // Visibility is re-checked every tick, as the camera or the character moves.
                    x.m_hidden = Hidden(eye, kv.Key);
                }

                // 3) Those freshly marked, up to Cap.
                foreach (Character ch in Character.GetAllCharacters())
                {
                    if (s_marks.Count >= Cap)
                    {
                        break;
                    }
                    // Players are never shown, matching the mark status effect, which refuses
                    // players.
                    if (ch == null || ch.IsPlayer() || s_marks.ContainsKey(ch))
                    {
                        continue;
                    }
                    if ((ch.transform.position - eye).sqrMagnitude > 80f * 80f ||
                        !TalonMark.IsMarked(ch))
                    {
                        continue;
                    }
                    var e = new Entry();
                    e.Rune = MakeRune(ch);
                    e.X = OlyTalonMarkX.Make(ch);
                    // Rune and mark object are set up independently; a missing one does not stop
                    // the other.
                    if (e.X)
                    {
                        e.X.m_until = Until(ch);
                        e.X.SetRing(TalonMark.HasRing(ch), false);
                        e.X.m_hidden = Hidden(eye, ch);
                        e.X.Pop();
                    }
                    // Stored even when the rune is null; later ticks retry only a null mark
                    // object, never the rune.
                    s_marks[ch] = e;
                }
            }
            catch (Exception e)
            {
                // The display stays off for the rest of the session; the mark's effect on damage
                // continues.
                s_failed = true; // once, then quiet (the mark still works, unseen)
                Jotunn.Logger.LogWarning($"Talon Bow: the rune mark's look is off: {e}");
                ClearAll();
            }
        }

        // <summary>When the character's mark ends, from its ZDO; 0 without one.</summary>
        private static long Until(Character c)
        {
            ZNetView nview = TalonMark.NView(c);
            if (nview == null || !nview.IsValid())
            {
                return 0L;
            }
            return nview.GetZDO().GetLong(TalonMark.ZdoUntil, 0L);
        }

        // <summary>Whether terrain or solid building stands between the camera and the rune's spot.</summary>
        private static bool Hidden(Vector3 eye, Character c)
        {
            if (s_blockMask == -1)
            {
                // Only terrain, static solids and building pieces count as cover, so other
                // characters never hide a rune.
                s_blockMask = LayerMask.GetMask("terrain", "static_solid", "piece");
            }
            Vector3 at = OlyTalonMarkX.Top(c);
            Vector3 to = at - eye;
            float len = to.magnitude;
            // Closer than a metre, no cast runs.
            if (len < 1f)
            {
                // Up close: nothing between, the rune shows.
                return false;
            }
            // Stops half a metre short, so what the character itself stands on is not cover.
            return Physics.Raycast(eye, to / len, len - 0.5f, s_blockMask,
                QueryTriggerInteraction.Ignore);
        }

        private static void Destroy(Entry e)
        {
            if (e == null)
            {
                return;
            }
            // Unity's bool conversion also skips objects that were already destroyed elsewhere.
            if (e.Rune)
            {
                UnityEngine.Object.Destroy(e.Rune.gameObject);
            }
            if (e.X)
            {
                UnityEngine.Object.Destroy(e.X.gameObject);
            }
        }

        private static void ClearAll()
        {
            foreach (KeyValuePair<Character, Entry> kv in s_marks)
            {
                Destroy(kv.Value);
            }
            s_marks.Clear();
        }

        private static OlyTalonRune MakeRune(Character ch)
        {
            // Checked on every call, so a rune scaled to nothing is never created.
            if (TalonBow.RuneSize != null && TalonBow.RuneSize.Value <= 0.01f)
            {
                return null; // the config scaled the rune to nothing
            }
            if (!s_built)
            {
                // One mesh and material set, shared by all runes; a stand-in when the model is missing.
                s_built = true;
                Mesh m;
                List<string> names;
                if (TalonFx.TryLoad(MarkObj, out m, out names))
                {
                    s_mesh = m;
                    Color glow = Color.white * TalonFx.GlowAt(4);
                    // The glow colour's alpha is forced to 1 before it is used as the emission
                    // colour.
                    glow.a = 1f;
                    // The emission map and glow are used only when that texture exists; otherwise
                    // the emission is black.
                    string emap = WeaponVisuals.HasTexture("OLY_TalonMark_Glow") ? "OLY_TalonMark_Glow" : null;
                    s_mats = TalonFx.Build(names, new Dictionary<string, SurfaceSpec>
                    {
                        ["OLY_TalonMark"] = new SurfaceSpec
                        {
                            Texture = "OLY_TalonMark",
                            Metallic = 0f,
                            Glossiness = 0.2f,
                            EmissionTexture = emap,
                            Emission = emap != null ? glow : Color.black,
                        },
                    }, "_mark");
                    if (emap != null)
                    {
                        // Glow tracking is set up only for materials that actually carry the glow
                        // map.
                        TalonFx.TrackGlow(s_mats);
                    }
                }
                else
                {
                    // When the model fails to load, a generated rune mesh with a single solid
                    // bright-blue material is used instead.
                    s_mesh = TalonFx.Rune();
                    s_mats = new[] { TalonFx.Solid("TalonMarkStandIn", TalonFx.BrightBlue, 2.0f) };
                }
            }
            // If even the fallback yields no mesh, no rune is made.
            if (!s_mesh)
            {
                return null;
            }
            GameObject go = new GameObject("OLY_TalonRune");
            var rune = go.AddComponent<OlyTalonRune>();
            TalonFx.Child(go.transform, "rune", s_mesh, s_mats, Vector3.zero, Quaternion.identity);
            // The rune follows this character from its own LateUpdate.
            rune.m_target = ch;
            // Placed on the spot right away, before the next frame.
            rune.LateUpdate();
            return rune;
        }
    }
}
