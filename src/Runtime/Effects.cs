/*
 * Prepares game effect prefabs for reuse by weapon attacks. CloneAttack copies an attack and
 * rebuilds each of its effect lists through With, which copies the existing entries and appends
 * extra prefabs resolved by SelfCleaning. SelfCleaning turns away prefabs that Unsafe flags and
 * swaps in a timed copy when the original has no TimedDestruction, caching each outcome by name in
 * static collections shared by every call. BuildEffect clones a base effect, lets the caller edit
 * it (with helpers such as RemoveChildren, Crisp and the Scale methods), pulls its start forward
 * with StartAtOnce, checks it again with Unsafe and registers it with a timeout that accounts for
 * the time StartAtOnce gained.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>Builds the few impact/trail effects Olympian weapons use.</summary>
    internal static class Effects
    {
        /// <summary>
        /// Maps a requested name to what SelfCleaning settled on: the game's prefab, the
        /// self-cleaning copy, or null for a missing or refused one. Because null is stored too, a
        /// name is resolved and logged only once.
        /// </summary>
        private static readonly Dictionary<string, GameObject> SafeEffects = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names that Unsafe rejected; With checks this set so that a name already logged as an
        /// error does not also draw a "not found" warning.
        /// </summary>
        private static readonly HashSet<string> Refused = new HashSet<string>();
        /// <summary>Effects we had to make self-cleaning because the original had no TimedDestruction (so it would sit as a glowing object).</summary>
        private static readonly HashSet<string> Copies = new HashSet<string>();
        /// <summary>
        /// Floor for a timeout that BuildEffect shortens. For example, a 1.5 s timeout minus a 1.2
        /// s gain would be 0.3 s and is raised to 1 s.
        /// </summary>
        private const float MinTimeout = 1f;

        /// <summary>A copy of an attack with its own effect lists and its own draw velocity curve.</summary>
        public static Attack CloneAttack(Attack source)
        {
            // The six effect lists and the draw curve are replaced with new objects below, so
            // editing them on the copy leaves the source's lists and curve as they were.
            Attack copy = source.Clone();
            // With no extras, With only copies the entries; a null source list becomes an empty
            // list, not null.
            copy.m_hitEffect = With(source.m_hitEffect);
            copy.m_hitTerrainEffect = With(source.m_hitTerrainEffect);
            copy.m_startEffect = With(source.m_startEffect);
            copy.m_triggerEffect = With(source.m_triggerEffect);
            copy.m_trailStartEffect = With(source.m_trailStartEffect);
            copy.m_burstEffect = With(source.m_burstEffect);
            // With no curve on the source, the copy keeps whatever Clone gave it.
            if (source.m_drawVelocityCurve != null)
            {
                copy.m_drawVelocityCurve = new AnimationCurve(source.m_drawVelocityCurve.keys);
            }
            return copy;
        }

        /// <summary>An Attack's original effect list plus any extra effects.</summary>
        public static EffectList With(EffectList baseList, params string[] extra)
        {
            var data = new List<EffectList.EffectData>();
            // A null list or a null array both start the result empty.
            if (baseList?.m_effectPrefabs != null)
            {
                foreach (EffectList.EffectData d in baseList.m_effectPrefabs)
                {
                    // Each entry is rebuilt field by field, so the new list shares no EffectData
                    // object with the base; any field not named here takes its default.
                    data.Add(new EffectList.EffectData { m_prefab = d.m_prefab, m_enabled = d.m_enabled, m_variant = d.m_variant,
                        m_attach = d.m_attach, m_follow = d.m_follow, m_inheritParentRotation = d.m_inheritParentRotation,
                        m_inheritParentScale = d.m_inheritParentScale, m_multiplyParentVisualScale = d.m_multiplyParentVisualScale,
                        m_randomRotation = d.m_randomRotation, m_scale = d.m_scale, m_childTransform = d.m_childTransform });
                }
            }
            // Extras go after the base entries, in the given order. A name that resolves to null
            // is skipped, so the result can be shorter than the base plus the extras.
            foreach (var name in extra)
            {
                GameObject prefab = SelfCleaning(name);
                if (prefab)
                {
                    data.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true });
                }
                else if (!Refused.Contains(name))
                {
                    // Refused names were already reported as errors by SelfCleaning.
                    Logger.LogWarning("effect prefab not found: " + name);
                }
            }
            return new EffectList { m_effectPrefabs = data.ToArray() };
        }

        /// <summary>An effect that removes itself. If the game's copy has no TimedDestruction, we build a copy that goes after a few seconds.</summary>
        public static GameObject SelfCleaning(string name)
        {
            // An empty or null name returns null and is not cached.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The cached value may be null, and it is still a hit, so missing and refused names
            // are not looked up again.
            if (SafeEffects.TryGetValue(name, out GameObject cached))
            {
                return cached;
            }
            // Looks in Jotunn's prefab cache first and falls back to PrefabManager's own lookup.
            GameObject prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (!prefab)
            {
                prefab = PrefabManager.Instance.GetPrefab(name);
            }
            // Unsafe runs only on a found prefab; a missing one stays null and is cached as null.
            string unsafeKind = prefab ? Unsafe(prefab) : null;
            if (unsafeKind != null)
            {
                Logger.LogError(name + " is not just an effect (" + unsafeKind + "); it is left out");
                Refused.Add(name);
                // Clearing the prefab makes a refused name cache as null.
                prefab = null;
            }
            else if (prefab && prefab.GetComponentInChildren<TimedDestruction>(true) == null)
            {
                // A copy is made only when no TimedDestruction exists anywhere in the hierarchy,
                // inactive children included. If cloning fails, the original without a timer is
                // cached and returned.
                GameObject copy = PrefabManager.Instance.CreateClonedPrefab("OLY_" + name, prefab);
                if (copy)
                {
                    // The timer goes on the copy's root, 4 s long and started on Awake, so each
                    // spawned instance removes itself.
                    TimedDestruction td = copy.AddComponent<TimedDestruction>();
                    td.m_timeout = 4f;
                    td.m_triggerOnAwake = true;
                    // Only a copy with a ZNetView is registered with PrefabManager; otherwise the
                    // copy is used directly as the prefab reference.
                    if (copy.GetComponent<ZNetView>())
                    {
                        PrefabManager.Instance.AddPrefab(copy);
                    }
                    // Recording the copy's name lets IsSelfCleaningCopy recognise instances of it
                    // later.
                    Copies.Add(copy.name);
                    Logger.LogInfo(name + " has no TimedDestruction; using self-cleaning copy " + copy.name);
                    prefab = copy;
                }
            }
            // Caches by the requested name, not the copy's name.
            SafeEffects[name] = prefab;
            return prefab;
        }

        /// <summary>True if the object is one of our self-cleaning copies.</summary>
        public static bool IsSelfCleaningCopy(string name)
        {
            // A null name returns false instead of reaching the set.
            return name != null && Copies.Contains(name);
        }

        /// <summary>
        /// What makes an effect object unsafe to spawn as an effect: area damage, a projectile, a
        /// terrain edit, fire, or something that is supposed to stay in the world or act.
        /// Null for a safe one.
        /// </summary>
        public static string Unsafe(GameObject go)
        {
            // The checks run in a fixed order and return the first label that matches, so an
            // object holding both Aoe and Projectile reports area damage. Every search includes
            // inactive children.
            if (!go)
            {
                return "missing";
            }
            if (go.GetComponentInChildren<Aoe>(true)) return "area damage (Aoe)";
            if (go.GetComponentInChildren<Projectile>(true)) return "a projectile";
            if (go.GetComponentInChildren<TerrainOp>(true) || go.GetComponentInChildren<TerrainModifier>(true)) return "a terrain edit";
            if (go.GetComponentInChildren<CinderSpawner>(true) || go.GetComponentInChildren<Cinder>(true)) return "fire cinders";
            // A spawner, a dropped item, a creature or a building piece must never come from an effect.
            if (go.GetComponentInChildren<SpawnAbility>(true)) return "a spawner";
            if (go.GetComponentInChildren<ItemDrop>(true)) return "an item";
            if (go.GetComponentInChildren<Character>(true)) return "a creature";
            if (go.GetComponentInChildren<Piece>(true) || go.GetComponentInChildren<WearNTear>(true)) return "a building piece";
            if (go.GetComponentInChildren<Destructible>(true) || go.GetComponentInChildren<MineRock>(true) || go.GetComponentInChildren<MineRock5>(true)) return "a destructible object";
            // Null means no check matched.
            return null;
        }

        /// <summary>An effect built from an existing one with edits, removed after a short timeout (or a given TTL).</summary>
        public static GameObject BuildEffect(string name, string baseName, Action<GameObject> edit, float ttl = 0f, bool startAtOnce = true)
        {
            // A prefab already registered under this name is returned as it stands: edit, ttl and
            // startAtOnce are not applied again, so the first call's settings stay.
            GameObject built = PrefabManager.Instance.GetPrefab(name);
            if (built)
            {
                return built;
            }
            // An empty or failed clone ends here with a warning and null.
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(name, baseName);
            if (!go)
            {
                Logger.LogWarning(name + ": base effect " + baseName + " not found; it will not show");
                return null;
            }
            // The gain stays 0 when startAtOnce is false, which leaves an inherited timeout
            // unshortened.
            float waited = 0f;
            try
            {
                // The edit runs before StartAtOnce so that delays are measured on the trimmed rig.
                // An exception in either one destroys the half-built clone and returns null.
                edit?.Invoke(go);
                if (startAtOnce)
                {
                    // With zeroAll false, delays are shortened by the shortest wait instead of
                    // zeroed, so the parts keep their spacing.
                    waited = StartAtOnce(go, false, baseName);
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(name + ": building it from " + baseName + " failed: " + ex);
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // The check comes after the edit, so an edit can remove an unsafe child (for example
            // with RemoveChildren) from a base that would otherwise be refused.
            string unsafeKind = Unsafe(go);
            if (unsafeKind != null)
            {
                Logger.LogError(name + ": still contains " + unsafeKind + " after trimming " + baseName + "; dropped");
                UnityEngine.Object.DestroyImmediate(go);
                return null;
            }
            // Only the root is searched; a TimedDestruction on a child does not count, and a new
            // one is added on the root.
            TimedDestruction td = go.GetComponent<TimedDestruction>();
            if (!td)
            {
                td = go.AddComponent<TimedDestruction>();
            }
            // An explicit ttl wins. Otherwise a timeout of zero or less becomes 4 s. Otherwise the
            // gain comes off the inherited timeout: a 3 s timeout with a 1.2 s gain becomes 1.8 s,
            // and with a 2.5 s gain it becomes 0.5 s, raised to MinTimeout.
            if (ttl > 0f)
            {
                td.m_timeout = ttl;
            }
            else if (td.m_timeout <= 0f)
            {
                td.m_timeout = 4f;
            }
            else if (waited > 0f)
            {
                // The delay was taken off every part; the wait is no longer on the prefab, so it must come off the timeout or the effect sits for it on top.
                td.m_timeout = Mathf.Max(MinTimeout, td.m_timeout - waited);
            }
            // The timer starts when each instance wakes, so every spawn counts its own timeout.
            td.m_triggerOnAwake = true;
            ZNetView znView = go.GetComponent<ZNetView>();
            if (znView)
            {
                // Instances of a networked effect are not kept as persistent world objects.
                znView.m_persistent = false;
            }
            // Registration happens whether or not the effect has a ZNetView.
            PrefabManager.Instance.AddPrefab(go);
            return go;
        }

        /// <summary>Destroys the named child paths of an effect.</summary>
        public static void RemoveChildren(GameObject go, params string[] paths)
        {
            foreach (var path in paths)
            {
                // Paths are relative to go, as Transform.Find reads them, and may contain '/'; a
                // path that is not found is skipped silently.
                Transform t = go.transform.Find(path);
                if ((bool)t)
                {
                    // The object is destroyed at once, so later steps such as Unsafe in
                    // BuildEffect no longer see it.
                    UnityEngine.Object.DestroyImmediate(t.gameObject);
                }
            }
        }

        /// <summary>An effect must be a networked prefab; throws if it has no ZNetView.</summary>
        public static void RequireNetworked(GameObject go)
        {
            // Only the root is checked; a ZNetView on a child does not count.
            if (!go.GetComponent<ZNetView>())
            {
                throw new InvalidOperationException(go.name + " is not a networked effect");
            }
        }

        /// <summary>Hides an effect's haze, scales its particles (size, speed, shape) and bursts, and caps its lights' range (use after cloning a base effect).</summary>
        public static void Crisp(GameObject go, float scale, float lightRange, float burstScale = 1f)
        {
            // Inactive systems are included, so parts switched off in the base are scaled too.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                // Haze systems lose both emission and renderer and are left out of all scaling.
                if (renderer && StormWind.IsHaze(renderer))
                {
                    ParticleSystem.EmissionModule em = ps.emission;
                    em.enabled = false;
                    renderer.enabled = false;
                    continue;
                }
                // Burst scaling is independent of scale, so bursts can change while sizes stay.
                if (!Mathf.Approximately(burstScale, 1f))
                {
                    ScaleBursts(ps, burstScale);
                }
                // At scale 1, size, speed and shape are left alone, but the burst step above has
                // already run and the lights below are still capped.
                if (Mathf.Approximately(scale, 1f))
                {
                    continue;
                }
                // Size and speed take the same factor; ScaleStart skips either part at 1.
                ScaleStart(ps, scale, scale);
                ParticleSystem.ShapeModule shape = ps.shape;
                if (shape.enabled)
                {
                    // The emitter radius is scaled only while the shape module is enabled.
                    shape.radius *= scale;
                }
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                // Range is only ever lowered: 10 with a lightRange of 3 becomes 3, while 2 stays
                // 2.
                l.range = Mathf.Min(l.range, lightRange);
            }
        }

        /// <summary>Multiplies a MinMaxCurve's values by k, whatever the mode (used for particle sizes, speeds and burst counts).</summary>
        internal static ParticleSystem.MinMaxCurve ScaleCurve(ParticleSystem.MinMaxCurve c, float k)
        {
            // Constant and TwoConstants values are multiplied directly; curve modes scale through
            // curveMultiplier, which keeps the curve's shape. For example, TwoConstants 2..4 with
            // k 0.5 becomes 1..2.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    c.constant *= k;
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    c.constantMin *= k;
                    c.constantMax *= k;
                    break;
                default:
                    c.curveMultiplier *= k;
                    break;
            }
            // MinMaxCurve is a struct, so the caller must assign this returned value back.
            return c;
        }

        /// <summary>A particle system's start size (scalar, or X/Y/Z when 3D) and start speed, scaled.</summary>
        internal static void ScaleStart(ParticleSystem ps, float size, float speed)
        {
            // The module is a struct view onto the system; setting its properties writes straight
            // to the particle system.
            ParticleSystem.MainModule main = ps.main;
            if (!Mathf.Approximately(size, 1f))
            {
                // With 3D size, each axis has its own curve and startSize would not cover them.
                if (main.startSize3D)
                {
                    main.startSizeX = ScaleCurve(main.startSizeX, size);
                    main.startSizeY = ScaleCurve(main.startSizeY, size);
                    main.startSizeZ = ScaleCurve(main.startSizeZ, size);
                }
                else
                {
                    main.startSize = ScaleCurve(main.startSize, size);
                }
            }
            if (!Mathf.Approximately(speed, 1f))
            {
                main.startSpeed = ScaleCurve(main.startSpeed, speed);
            }
        }

        /// <summary>Each burst's count, scaled.</summary>
        internal static void ScaleBursts(ParticleSystem ps, float k)
        {
            ParticleSystem.EmissionModule emission = ps.emission;
            for (int i = 0; i < emission.burstCount; i++)
            {
                // Burst is a struct; the changed copy only takes effect once SetBurst writes it
                // back.
                ParticleSystem.Burst b = emission.GetBurst(i);
                b.count = ScaleCurve(b.count, k);
                emission.SetBurst(i, b);
            }
        }

        /// <summary>Starts a rig's parts sooner: takes the shortest wait of its playing parts off every part's delay (scalar or random range), camera shakes, sound delays and light fade-ins; with zeroAll every delay becomes zero. Returns the time gained.</summary>
        internal static float StartAtOnce(GameObject go, bool zeroAll = false, string baseName = null)
        {
            // A missing object gains nothing and changes nothing.
            if (!go)
            {
                return 0f;
            }
            Transform root = go.transform;
            // Systems that another system uses as sub-emitters are left out of both the measuring
            // and the shortening, so their own start delays stay as they are.
            HashSet<ParticleSystem> subEmittersOf = new HashSet<ParticleSystem>();
            ParticleSystem[] systems = go.GetComponentsInChildren<ParticleSystem>(true);
            foreach (ParticleSystem ps in systems)
            {
                ParticleSystem.SubEmittersModule subs = ps.subEmitters;
                // Only enabled sub-emitter modules mark their children.
                if (!subs.enabled)
                {
                    continue;
                }
                for (int i = 0; i < subs.subEmittersCount; i++)
                {
                    ParticleSystem child = subs.GetSubEmitterSystem(i);
                    if ((bool)child)
                    {
                        subEmittersOf.Add(child);
                    }
                }
            }
            ZSFX[] sfxs = go.GetComponentsInChildren<ZSFX>(true);
            CamShaker[] shakers = go.GetComponentsInChildren<CamShaker>(true);
            // soonest and latest hold the earliest and latest start waits among the parts that
            // will actually play.
            float soonest = float.MaxValue;
            float latest = 0f;
            foreach (ParticleSystem ps in systems)
            {
                if (subEmittersOf.Contains(ps) || !Plays(ps, root))
                {
                    continue;
                }
                ParticleSystem.MainModule main = ps.main;
                // Delays in curve mode give no range and are ignored in the measure.
                if (DelayRange(main.startDelay, out float first, out float last))
                {
                    soonest = Mathf.Min(soonest, first);
                    latest = Mathf.Max(latest, last);
                }
            }
            foreach (ZSFX sfx in sfxs)
            {
                if (Plays(sfx, root))
                {
                    // A sound's min and max delay are taken in either order.
                    soonest = Mathf.Min(soonest, Mathf.Min(sfx.m_minDelay, sfx.m_maxDelay));
                    latest = Mathf.Max(latest, Mathf.Max(sfx.m_minDelay, sfx.m_maxDelay));
                }
            }
            // Shakers count only when nothing else plays, so an early shake cannot hold back a
            // later particle or sound start.
            if (soonest == float.MaxValue)
            {
                // Neither particles nor sounds play: go by the camera shakes.
                foreach (CamShaker cam in shakers)
                {
                    if (cam.enabled && ActiveUnder(cam.transform, root))
                    {
                        soonest = Mathf.Min(soonest, cam.m_delay);
                        latest = Mathf.Max(latest, cam.m_delay);
                    }
                }
            }
            // With nothing measured the gain is 0; negative delays clamp to 0.
            soonest = soonest == float.MaxValue ? 0f : Mathf.Max(0f, soonest);
            // For example, a particle delay of 1.2 s and a sound delay of 1.5..2.0 s give soonest
            // 1.2, so they become 0 and 0.3..0.8 s, and the last part now starts at 0.8 s.
            if (soonest > 0f || zeroAll)
            {
                // Every non-sub-emitter system is shortened, including ones that do not play, so
                // the rig keeps its relative timing; Shorten leaves curve-mode delays unchanged.
                foreach (ParticleSystem ps in systems)
                {
                    if (subEmittersOf.Contains(ps))
                    {
                        continue;
                    }
                    ParticleSystem.MainModule main = ps.main;
                    main.startDelay = Shorten(main.startDelay, soonest, zeroAll);
                }
                // All sounds, shakers and light flickers are shifted, whether or not they took
                // part in the measure, and each value is clamped at zero.
                foreach (ZSFX sfx in sfxs)
                {
                    sfx.m_minDelay = zeroAll ? 0f : Mathf.Max(0f, sfx.m_minDelay - soonest);
                    sfx.m_maxDelay = zeroAll ? 0f : Mathf.Max(0f, sfx.m_maxDelay - soonest);
                }
                foreach (CamShaker cam in shakers)
                {
                    cam.m_delay = zeroAll ? 0f : Mathf.Max(0f, cam.m_delay - soonest);
                }
                foreach (LightFlicker light in go.GetComponentsInChildren<LightFlicker>(true))
                {
                    // Light fade-ins are shortened by the same gain so that lights keep pace with
                    // the earlier start.
                    light.m_fadeInDuration = zeroAll ? 0f : Mathf.Max(0f, light.m_fadeInDuration - soonest);
                }
            }
            // The time of the last part is only used for the log line.
            float lastS = zeroAll ? 0f : Mathf.Max(0f, latest - soonest);
            Logger.LogDebug(go.name + (baseName != null ? " (" + baseName + ")" : "") + $": starts {soonest:0.##} s sooner" + (zeroAll ? ", every part at once" : "") + $"; last part now at {lastS:0.##} s");
            // A base listed in KnownWaits that gains under 0.1 s still has a playing part with
            // almost no delay, which held soonest down.
            if (!zeroAll && baseName != null && soonest < 0.1f && KnownWaits.TryGetValue(baseName, out float known))
            {
                Logger.LogWarning($"{go.name}: {baseName} should start {known:0.##} s sooner but only gained {soonest:0.##} s; a part with no wait is left in it, so it still shows late");
            }
            // BuildEffect subtracts this gain from an inherited timeout.
            return soonest;
        }

        /// <summary>
        /// Base names with the gain they are expected to reach; they are used only for the warning
        /// text and are never applied.
        /// </summary>
        private static readonly Dictionary<string, float> KnownWaits = new Dictionary<string, float>
        {
            { "fx_fenring_icenova", 1.2f },
            { "vfx_seekerbrute_groundslam", 1.3f },
            { "fx_fireskeleton_nova", 1.5f },
            { "sfx_frozenking_chainflurry_fly", 1.5f },
        };

        /// <summary>
        /// Walks from t up to root and returns false if any object on the way, t included and root
        /// excluded, is inactive itself. Root's own state is ignored, and running out of parents
        /// before root also returns true.
        /// </summary>
        private static bool ActiveUnder(Transform t, Transform root)
        {
            for (; (bool)t && t != root; t = t.parent)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
            }
            return true;
        }

        private static bool Plays(ParticleSystem ps, Transform root)
        {
            if (!ActiveUnder(ps.transform, root))
            {
                return false;
            }
            ParticleSystem.EmissionModule emission = ps.emission;
            // The system counts only if emission is enabled and it has bursts or a positive rate
            // over time or distance; && binds tighter than ||.
            if (!emission.enabled || emission.burstCount == 0 && emission.rateOverTimeMultiplier <= 0f && emission.rateOverDistanceMultiplier <= 0f)
            {
                return false;
            }
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            // A system without an enabled renderer shows nothing, so its delay is not counted.
            return (bool)r && r.enabled;
        }

        private static bool Plays(ZSFX sfx, Transform root)
        {
            // A sound counts only if it plays on awake, has at least one clip, and its path up to
            // root is active.
            return sfx.enabled && sfx.m_playOnAwake && sfx.m_audioClips != null && sfx.m_audioClips.Length > 0 && ActiveUnder(sfx.transform, root);
        }

        private static bool DelayRange(ParticleSystem.MinMaxCurve c, out float first, out float last)
        {
            // Only constant delays can be measured; curve modes return false so they cannot affect
            // soonest.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    first = last = c.constant;
                    return true;
                case ParticleSystemCurveMode.TwoConstants:
                    first = Mathf.Min(c.constantMin, c.constantMax);
                    last = Mathf.Max(c.constantMin, c.constantMax);
                    return true;
                default:
                    first = last = 0f;
                    return false;
            }
        }

        private static ParticleSystem.MinMaxCurve Shorten(ParticleSystem.MinMaxCurve c, float by, bool zero)
        {
            // Curve modes fall through unchanged even when zero is set.
            switch (c.mode)
            {
                case ParticleSystemCurveMode.Constant:
                    c.constant = zero ? 0f : Mathf.Max(0f, c.constant - by);
                    break;
                case ParticleSystemCurveMode.TwoConstants:
                    c.constantMin = zero ? 0f : Mathf.Max(0f, c.constantMin - by);
                    c.constantMax = zero ? 0f : Mathf.Max(0f, c.constantMax - by);
                    break;
            }
            return c;
        }
    }
}
