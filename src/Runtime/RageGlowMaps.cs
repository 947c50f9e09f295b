/*
 * Builds per-level glow textures for each item from two PNGs: a glow colour image and a key image
 * whose red channel assigns each texel a level from 0 to 4. Request queues an item. Tick, called
 * each frame, advances only the front job by one stage of Step, so decoding, masking and uploads
 * are spread over several frames. The per-level masking runs on a worker task, and the results are
 * uploaded one level per frame. Only after all uploads does the item's bitmask of levels land in
 * s_present, which TryGet reads. Any failure records an empty bitmask so the item is not retried,
 * and Missing logs each problem only once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// Each item's glow map, ready to point at by name.
    internal static class RageGlowMaps
    {
        static readonly Dictionary<string, Texture2D> s_maps = new Dictionary<string, Texture2D>();
        /// <summary>
        /// A bitmask per finished item: bit n is set when level n has a map. A value of 0 means the
        /// item has no glow.
        /// </summary>
        static readonly Dictionary<string, int> s_present = new Dictionary<string, int>();
        static readonly List<Job> s_jobs = new List<Job>();
        static readonly HashSet<string> s_missing = new HashSet<string>();

        sealed class Job
        {
            public string Item;
            /// <summary>
            /// The stage index used by Step, from 0 to 3.
            /// </summary>
            public int Step;
            public int W;
            public int H;
            /// <summary>
            /// Three bytes per texel in RGB order, which is the layout that RGB24 expects.
            /// </summary>
            public byte[] Rgb;
            /// <summary>
            /// The level from 0 to 4 for each texel, decoded from the key.
            /// </summary>
            public byte[] Level;
            public int Present;
            public Task<byte[][]> Work;
            /// <summary>
            /// The next level to upload. It starts at 1 because level 0 never gets a map.
            /// </summary>
            public int Upload = 1;
        }

        public static void Request(string item)
        {
            if (string.IsNullOrEmpty(item) || s_present.ContainsKey(item))
            {
                return;
            }
            // Prevents a duplicate job when several callers ask for the same item before it
            // finishes.
            foreach (Job job in s_jobs)
            {
                if (job.Item == item)
                {
                    return;
                }
            }
            s_jobs.Add(new Job { Item = item });
        }

        // False only while the item's maps are still being made.
        public static bool TryGet(string item, int level, out Texture2D map)
        {
            map = null;
            if (string.IsNullOrEmpty(item) || level < 1)
            {
                // Returning true with a null map means "no glow"; the caller does not need to
                // wait.
                return true;
            }
            int present;
            if (!s_present.TryGetValue(item, out present))
            {
                Request(item);
                return false;
            }
            level = Quality.Clamp(level);
            // A level with no glow falls back to the nearest lower one that has one.
            for (int l = level; l >= 1; l--)
            {
                if ((present & (1 << l)) != 0)
                {
                    // The map for level l is stored under a key such as "Shield#3". If the present
                    // bits are 1 and 3 and the requested level is 4, the loop settles on level 3.
                    s_maps.TryGetValue(item + "#" + l, out map);
                    break;
                }
            }
            return true;
        }

        // Called once a frame. The first job advances one stage: decode the
        // glow PNG; decode the key; start the masks on a worker task; then
        // upload one level's map per call once the masks are done.
        public static void Tick()
        {
            if (s_jobs.Count == 0)
            {
                return;
            }
            Job job = s_jobs[0];
            try
            {
                // True means the job stays at the front of the queue for the next frame; any later
                // jobs wait behind it.
                if (Step(job))
                {
                    return;
                }
            }
            catch (Exception e)
            {
                // A job that throws is dropped instead of retried every frame.
                Missing(job.Item, "the " + job.Item + " glow maps could not be made (" + e.Message + "): its runes don't glow");
                // A bitmask already recorded by the stage that threw is kept.
                if (!s_present.ContainsKey(job.Item))
                {
                    s_present[job.Item] = 0;
                }
            }
            // Dropping the buffers and the task lets their memory be reclaimed even while the job
            // object is still referenced.
            job.Rgb = job.Level = null;
            job.Work = null;
            s_jobs.Remove(job);
        }

        // Returns true while the job has more to do, false once it is finished.
        static bool Step(Job job)
        {
            switch (job.Step)
            {
                case 0:
                {
                    Color32[] rgb = Decode("OLY_Rage_" + job.Item + "_Glow.png", out job.W, out job.H);
                    if (rgb == null)
                    {
                        return Fail(job);
                    }
                    byte[] bytes = new byte[rgb.Length * 3];
                    for (int i = 0, b = 0; i < rgb.Length; i++, b += 3)
                    {
                        bytes[b] = rgb[i].r;
                        bytes[b + 1] = rgb[i].g;
                        bytes[b + 2] = rgb[i].b;
                    }
                    job.Rgb = bytes;
                    job.Step = 1;
                    return true;
                }
                case 1:
                {
                    string keyFile = "OLY_Rage_" + job.Item + "_GlowKey.png";
                    int w, h;
                    Color32[] key = Decode(keyFile, out w, out h);
                    if (key == null)
                    {
                        return Fail(job);
                    }
                    if (w != job.W || h != job.H)
                    {
                        Missing(job.Item, "OLY_Rage_" + job.Item + "_Glow.png and " + keyFile + " differ in size: the " + job.Item + " runes don't glow");
                        s_present[job.Item] = 0;
                        return false;
                    }
                    byte[] level = new byte[key.Length];
                    int present = 0;
                    for (int i = 0; i < key.Length; i++)
                    {
                        // Rounds red to the nearest multiple of 64. Values 0–31 give 0, 32–95 give
                        // 1, 96–159 give 2, 160–223 give 3 and 224–255 give 4; for example, 128
                        // gives 2.
                        int l = (key[i].r + 32) / 64;
                        level[i] = (byte)l;
                        present |= 1 << l;
                    }
                    job.Level = level;
                    // Only levels 1-4 get a map.
                    job.Present = present & 0x1E;
                    job.Step = 2;
                    return true;
                }
                case 2:
                {
                    // The buffers are copied into locals so that the worker touches only its own
                    // references and never the job object.
                    byte[] rgb = job.Rgb, lvl = job.Level;
                    int present = job.Present;
                    job.Work = Task.Run(() => Mask(rgb, lvl, present));
                    job.Rgb = job.Level = null;
                    job.Step = 3;
                    return true;
                }
                case 3:
                {
                    if (!job.Work.IsCompleted)
                    {
                        // The key is read on the main thread, so Result below is only read once
                        // the task has completed.
                        return true;                     // mask still running; check next frame
                    }
                    if (job.Work.IsFaulted)
                    {
                        throw job.Work.Exception?.GetBaseException() ?? new Exception("the masking failed");
                    }
                    byte[][] masked = job.Work.Result;

                    // A level with no texels has no map: find the next one that does.
                    while (job.Upload <= 4 && masked[job.Upload] == null)
                    {
                        job.Upload++;
                    }
                    if (job.Upload <= 4)
                    {
                        int level = job.Upload++;
                        // Uploading a single level per call limits the texture work done in each
                        // frame.
                        s_maps[job.Item + "#" + level] = Upload(job, level, masked[level]);
                        masked[level] = null;
                        return true;
                    }
                    // Publishing the bitmask last means TryGet keeps returning false until every
                    // level's map exists.
                    s_present[job.Item] = job.Present;
                    return false;
                }
                default:
                    return false;
            }
        }

        // One copy per level present: the source pixels where the key names
        // that level or a lower one, black everywhere else. Runs off the
        // main thread.
        static byte[][] Mask(byte[] rgb, byte[] lvl, int present)
        {
            var masked = new byte[5][];
            for (int level = 1; level <= 4; level++)
            {
                if ((present & (1 << level)) == 0)
                {
                    // masked[level] stays null; stage 3 then skips that level.
                    continue;                            // no texel names this level
                }
                var px = new byte[rgb.Length];
                for (int i = 0, c = 0; i < lvl.Length; i++, c += 3)
                {
                    int l = lvl[i];
                    // The masks are cumulative: the level 3 copy also lights texels keyed 1 and 2.
                    // A new array starts zeroed, so every other texel is black.
                    if (l >= 1 && l <= level)
                    {
                        px[c] = rgb[c];
                        px[c + 1] = rgb[c + 1];
                        px[c + 2] = rgb[c + 2];
                    }
                }
                masked[level] = px;
            }
            return masked;
        }

        static Texture2D Upload(Job job, int level, byte[] px)
        {
            var tex = new Texture2D(job.W, job.H, TextureFormat.RGB24, true, false)
            {
                name = $"OLY_Rage_{job.Item}_Glow_L{level}",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 1,
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // Both arrays come from GetPixels32 order, so the rows already line up with what
            // SetPixelData expects.
            tex.SetPixelData(px, 0);
            tex.Apply(true, true);
            return tex;
        }

        // Marks the item as having no glow levels and ends its job.
        static bool Fail(Job job)
        {
            s_present[job.Item] = 0;
            return false;
        }

        static Color32[] Decode(string file, out int w, out int h)
        {
            w = h = 0;
            string path = WeaponVisuals.FindAsset("Textures", file);
            if (path == null)
            {
                Missing(file, file + " not found: those runes don't glow");
                return null;
            }
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            try
            {
                // Passing false keeps the texture readable, which GetPixels32 needs.
                if (!ImageConversion.LoadImage(tex, File.ReadAllBytes(path), false))
                {
                    Missing(file, file + " could not be read: those runes don't glow");
                    return null;
                }
                w = tex.width;
                h = tex.height;
                return tex.GetPixels32();
            }
            finally
            {
                // The finally block destroys the temporary texture on every path, including the
                // failure returns.
                UnityEngine.Object.Destroy(tex);
            }
        }

        static void Missing(string key, string why)
        {
            // Keys are file names or item names, so each missing file or failing item logs one
            // warning per session.
            if (s_missing.Add(key))
            {
                Jotunn.Logger.LogWarning("Rage armor: " + why);
            }
        }
    }
}
