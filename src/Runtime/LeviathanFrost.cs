using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // The Leviathan Axe's frost mechanic. Every connecting hit builds ice on the target
    // (SE_OLY_FrostBite). Enough of them inside the rolling window fuse into a freeze
    // (SE_OLY_Frozen): the enemy is staggered, rooted and pinned in its animation inside an
    // ice shell for a few seconds, then the shell shatters. Players, bosses and frost-immune
    // enemies are never eligible (CanFreeze).
    internal static class LeviathanFrost
    {
        public const string BuildUpName = "SE_OLY_FrostBite";
        public const string FrozenName = "SE_OLY_Frozen";
        public const string ShellPrefab = "OLY_FrozenShell";
        public static readonly int FrozenHash = FrozenName.GetStableHashCode();

        private const string ShellObj = "frozen_shell.obj";
        private const int MaxQuality = 4;
        public const short TopUpCode = 100;
        public const short RakeCode = 200;

        internal static ConfigEntry<bool> Enabled;
        static ConfigEntry<int> _hits, _hitsAtMax;
        static ConfigEntry<float> _seconds, _secondsAtMax, _window, _cooldown;

        internal static SE_OLY_FrostBite BuildUp;
        internal static GameObject Shell;
        static EffectList s_freezeFx, s_shatterFx;

        public static readonly Dictionary<string, string> English = new Dictionary<string, string>
        {
            { "se_oly_frostbite", "Leviathan's Frost" },
            { "se_oly_frostbite_short", "Freezes in {0} hits for {1} s" },
            { "se_oly_frostbite_tooltip", "Every hit builds ice on the enemy. {0} hits in quick succession freeze it solid for {1} s (thrown hits count twice). Frozen enemies take double damage." },
            { "se_oly_frozen", "Frozen solid" }
        };

        public static void BindConfig(ConfigFile cfg, string s)
        {
            Enabled = Cfg.Synced(cfg, s, "Freeze enemies", true,
                "Hits build up ice; enough of them freeze the enemy solid.");
            _hits = Cfg.Synced(cfg, s, "Hits to freeze", 5,
                "Hits needed at level 1 (resistant enemies need more, frost-weak ones fewer).",
                new AcceptableValueRange<int>(1, 20));
            _hitsAtMax = Cfg.Synced(cfg, s, "Hits to freeze at max level", 3,
                "Hits needed at level 4.", new AcceptableValueRange<int>(1, 20));
            _seconds = Cfg.Synced(cfg, s, "Freeze seconds", 2f, "How long a freeze lasts at level 1.");
            _secondsAtMax = Cfg.Synced(cfg, s, "Freeze seconds at max level", 3f, "How long a freeze lasts at level 4.");
            _window = Cfg.Synced(cfg, s, "Freeze build-up window", 4f,
                "Seconds the ice lasts between hits before it melts away.");
            _cooldown = Cfg.Synced(cfg, s, "Refreeze cooldown", 4f,
                "Seconds after thawing before the same enemy can be frozen again.");
        }

        // Mastery quality 1..4. Everything scales from the two ends of the lines below.
        static float LevelT(int quality) => Mathf.Clamp01((quality - 1) / 3f);

        public static float FreezeSeconds(int quality)
            => Mathf.Max(0.3f, Mathf.Lerp(_seconds.Value, _secondsAtMax.Value, LevelT(quality)));

        public static float Cooldown => Mathf.Max(0f, _cooldown.Value);
        public static float Window => Mathf.Max(0.5f, _window.Value);

        // Per-enemy: frost-resistant enemies take more hits to freeze, frost-weak ones fewer.
        // Bosses never see the mechanic, so no boss check here.
        public static int HitsToFreeze(int quality, Character c = null)
        {
            int raw = Mathf.RoundToInt(Mathf.Lerp(_hits.Value, _hitsAtMax.Value, LevelT(quality)));
            if (c)
            {
                HitData.DamageModifier frost = c.GetDamageModifiers(null).m_frost;
                if (frost == HitData.DamageModifier.Resistant) raw += 2;
                else if (frost == HitData.DamageModifier.SlightlyResistant) raw += 1;
                else if (frost == HitData.DamageModifier.Weak || frost == HitData.DamageModifier.VeryWeak) raw -= 1;
            }
            return Mathf.Max(1, raw);
        }

        // Players, bosses, the dead, stagger-immune creatures and those that are immune, very
        // resistant or indifferent to frost are never eligible.
        public static bool CanFreeze(Character c)
        {
            if (!Enabled.Value || !c || c.IsPlayer() || c.IsBoss() || c.IsDead() || c.m_staggerDamageFactor <= 0f) return false;
            HitData.DamageModifier frost = c.GetDamageModifiers(null).m_frost;
            return frost != HitData.DamageModifier.Immune && frost != HitData.DamageModifier.VeryResistant
                && frost != HitData.DamageModifier.Ignore;
        }

        public static void Freeze(Character c, int quality)
        {
            SEMan man = c.GetSEMan();
            if (man == null || man.HaveStatusEffect(FrozenHash)) return;
            man.AddStatusEffect(FrozenHash, false, Mathf.Max(1, quality), 0f);
        }

        public static void Register()
        {
            BuildUp = ScriptableObject.CreateInstance<SE_OLY_FrostBite>();
            BuildUp.name = BuildUpName;
            BuildUp.m_name = "$se_oly_frostbite";
            BuildUp.m_tooltip = "$se_oly_frostbite_tooltip";
            BuildUp.m_ttl = Window;
            BuildUp.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(BuildUp, fixReference: false));

            SE_OLY_Frozen frozen = ScriptableObject.CreateInstance<SE_OLY_Frozen>();
            frozen.name = FrozenName;
            frozen.m_name = "$se_oly_frozen";
            frozen.m_ttl = 10f;
            frozen.hideFlags = HideFlags.DontUnloadUnusedAsset;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(frozen, fixReference: false));

            CreateShell();
        }

        static void CreateShell()
        {
            bool haveMesh = WeaponVisuals.LoadModel(ShellObj, out Mesh mesh, out List<string> subs);
            if (!haveMesh) Jotunn.Logger.LogWarning("frozen_shell.obj not found: frozen enemies show no ice crystals on this computer");
            GameObject shellPrefab = PrefabManager.Instance.CreateEmptyPrefab(ShellPrefab, true);
            if (!shellPrefab) return;
            Collider pc = shellPrefab.GetComponent<Collider>();
            if (pc) Object.DestroyImmediate(pc);
            shellPrefab.GetComponent<ZNetView>().m_persistent = false;

            // Borrow a game material and give it ice: pale blue crystal with a cool emissive on top.
            Material shellMat = PrefabManager.Cache.GetPrefab<GameObject>("AxeIron")
                ?.GetComponentInChildren<MeshRenderer>(true)?.sharedMaterial;
            if (haveMesh && shellMat)
            {
                shellPrefab.GetComponent<MeshFilter>().sharedMesh = mesh;
                shellPrefab.GetComponent<MeshRenderer>().sharedMaterials = WeaponVisuals.BuildMaterials(
                    shellMat, subs, new Dictionary<string, SurfaceSpec>
                    {
                        ["OLY_Ice"] = new SurfaceSpec
                        {
                            Texture = "OLY_Ice", Metallic = 0.1f, Glossiness = 0.85f,
                            Emission = new Color(0.1f, 0.28f, 0.45f)
                        }
                    }, "");
            }
            else
            {
                if (shellPrefab.GetComponent<MeshRenderer>()) Object.DestroyImmediate(shellPrefab.GetComponent<MeshRenderer>());
                if (shellPrefab.GetComponent<MeshFilter>()) Object.DestroyImmediate(shellPrefab.GetComponent<MeshFilter>());
            }
            shellPrefab.AddComponent<FrozenShell>();
            PrefabManager.Instance.AddPrefab(shellPrefab);
            Shell = shellPrefab;
        }

        static EffectList Fx(ref EffectList cache, params string[] names)
        {
            if (cache != null) return cache;
            // Built lazily on first use.
            List<EffectList.EffectData> fx = new List<EffectList.EffectData>();
            foreach (string n in names)
            {
                GameObject p = ZNetScene.instance ? ZNetScene.instance.GetPrefab(n) : null;
                if (p) fx.Add(new EffectList.EffectData { m_prefab = p, m_enabled = true, m_variant = -1 });
            }
            return cache = new EffectList { m_effectPrefabs = fx.ToArray() };
        }

        public static void PlayFreeze(Vector3 at)
            => Fx(ref s_freezeFx, "fx_iceshard_hit", "vfx_frostarrow_hit").Create(at, Quaternion.identity);

        public static void PlayShatter(Vector3 at)
            => Fx(ref s_shatterFx, "vfx_icecube_destroyed", "sfx_ice_destroyed").Create(at, Quaternion.identity);
    }

    // The ice builder: stacks per qualifying hit, melts away when the window lapses.
    public class SE_OLY_FrostBite : StatusEffect
    {
        int m_quality = 1;
        int m_stacks;
        bool m_spent; // this SE's work is done; it waits out its timer silently
        bool m_hadIce;

        public override bool CanAdd(Character character)
            => LeviathanFrost.CanFreeze(character) && !character.GetSEMan().HaveStatusEffect(LeviathanFrost.FrozenHash);

        public override void Setup(Character character)
        {
            base.Setup(character);
            m_stacks = 1;
            m_quality = 1;
            m_ttl = LeviathanFrost.Window;
            m_hadIce = false;
        }

        // Every build-up refresh (a new hit landing on the same enemy) is a stack.
        public override void ResetTime()
        {
            base.ResetTime();
            if (m_character)
            {
                m_stacks++;
                m_hadIce = true;
            }
        }

        // Codes: above LeviathanFrost.RakeCode = rake hit with that quality offset, above
        // LeviathanFrost.TopUpCode = top-up with that quality offset, 1-4 = quality alone,
        // zero or negative = a plain stack (a negative value raises the quality).
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            bool hadIce = m_hadIce;
            m_hadIce = false;
            if (itemLevel > LeviathanFrost.RakeCode)
            {
                // A rake freezes at once when a refresh came right before it; otherwise it
                // only makes sure the ice holds at least two stacks.
                m_quality = Mathf.Clamp(itemLevel - LeviathanFrost.RakeCode, 1, 4);
                if (m_character)
                    m_stacks = hadIce
                        ? Mathf.Max(m_stacks, LeviathanFrost.HitsToFreeze(m_quality, m_character))
                        : Mathf.Max(m_stacks, 2);
            }
            else if (itemLevel > LeviathanFrost.TopUpCode)
            {
                // A top-up leaves the ice one hit short of freezing.
                m_quality = Mathf.Clamp(itemLevel - LeviathanFrost.TopUpCode, 1, 4);
                if (m_character)
                    m_stacks = Mathf.Max(m_stacks, LeviathanFrost.HitsToFreeze(m_quality, m_character) - 1);
            }
            else if (itemLevel > 0)
            {
                m_quality = itemLevel;
            }
            else
            {
                if (itemLevel < 0)
                {
                    m_quality = Mathf.Max(m_quality, -itemLevel);
                }
                if (m_character) m_stacks++;
            }
            if (!m_character || m_spent) return;
            if (m_stacks >= LeviathanFrost.HitsToFreeze(m_quality, m_character))
            {
                m_spent = true; // never fire the freeze twice
                LeviathanFrost.Freeze(m_character, m_quality);
            }
        }

        internal void Spend() => m_spent = true;

        public override bool IsDone() => m_spent || base.IsDone();

        public override string GetTooltipString()
        {
            string own = !m_character
                ? TipLines.F("$se_oly_frostbite_short", LeviathanFrost.HitsToFreeze(m_quality).ToString(),
                    LeviathanFrost.FreezeSeconds(m_quality).ToString("0.#"))
                : Jotunn.Managers.LocalizationManager.Instance.TryTranslate(m_tooltip)
                    .Replace("{0}", LeviathanFrost.HitsToFreeze(m_quality).ToString())
                    .Replace("{1}", LeviathanFrost.FreezeSeconds(m_quality).ToString("0.#"));
            string unlock = UnlockTooltips.For(4, m_quality);
            return string.IsNullOrEmpty(unlock) ? own : own + "\n" + unlock;
        }
    }

    // The freeze itself: staggers the enemy, roots it and pins its animation for the whole
    // duration, inside an ice shell. Thaw = the FrozenShell shattering; the SE then lingers
    // for the refreeze cooldown.
    public class SE_OLY_Frozen : StatusEffect
    {
        float m_freezeTime = 2f;
        bool m_animHeld;
        bool m_thawed;
        FrozenShell m_shell;

        public override bool CanAdd(Character character) => LeviathanFrost.CanFreeze(character);

        public override void Setup(Character character)
        {
            base.Setup(character);
            character.Stagger(Vector3.zero); // interrupt the attack/wind-up going into the ice
            LeviathanFrost.PlayFreeze(character.GetCenterPoint());
            if (LeviathanFrost.Shell)
            {
                GameObject go = Object.Instantiate(LeviathanFrost.Shell, character.transform.position, character.transform.rotation);
                m_shell = go.GetComponent<FrozenShell>();
            }
        }

        // itemLevel carries the build-up's mastery quality (see SE_OLY_FrostBite.SetLevel).
        public override void SetLevel(int itemLevel, float skillLevel)
        {
            m_freezeTime = LeviathanFrost.FreezeSeconds(Mathf.Max(1, itemLevel));
            // The SE outlives the freeze by the refreeze cooldown.
            m_ttl = m_freezeTime + LeviathanFrost.Cooldown + 0.05f;
            if (m_shell) m_shell.Bind(m_character, m_freezeTime);
        }

        public override void UpdateStatusEffect(float dt)
        {
            base.UpdateStatusEffect(dt);
            if (m_thawed) return;
            // Pin the animation once the stagger has taken hold, or 0.4 s in at the latest.
            if (!m_animHeld && m_time >= 0.12f)
            {
                if (m_character.IsStaggering() || m_time >= 0.4f)
                {
                    m_animHeld = true;
                    m_character.FreezeFrame(Mathf.Max(0.1f, m_freezeTime - m_time));
                }
            }
            if (m_time >= m_freezeTime) Thaw();
        }

        void Thaw()
        {
            m_thawed = true;
            if (m_shell) m_shell.Shatter();
            else if (m_character) LeviathanFrost.PlayShatter(m_character.GetCenterPoint());
            m_shell = null;
        }

        public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
        {
            if (!m_thawed) speed = 0f; // rooted until the shell breaks
        }

        // Safety net: whatever ends the SE early must not leave the shell behind.
        public override void Stop()
        {
            base.Stop();
            if (!m_thawed) Thaw();
        }
    }

    // The ice shell around a frozen enemy. The target and the end time live in the ZDO, so
    // every client fits the shell to the enemy, and the owner shatters it on timeout or when
    // the target is gone.
    public class FrozenShell : MonoBehaviour
    {
        static readonly KeyValuePair<int, int> ZdoTarget = ZDO.GetHashZDOID("oly_frozen_target");
        static readonly int ZdoUntil = "oly_frozen_until".GetStableHashCode();

        ZNetView m_nview;
        Renderer m_renderer;
        Character m_target;
        float m_born;
        bool m_shattered;

        void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_renderer = GetComponent<Renderer>();
            m_born = Time.time;
            if (m_renderer) m_renderer.enabled = false; // hidden until fitted to the target
        }

        internal void Bind(Character target, float seconds)
        {
            if (!target || !m_nview || !m_nview.IsValid()) return;
            m_target = target;
            ZDO z = m_nview.GetZDO();
            z.Set(ZdoTarget, target.GetZDOID());
            z.Set(ZdoUntil, (float)ZNet.instance.GetTimeSeconds() + seconds + 0.5f);
            Fit();
        }

        void LateUpdate()
        {
            if (!m_nview || !m_nview.IsValid()) return;
            ZDO z = m_nview.GetZDO();
            if (!m_target && ZNetScene.instance)
            {
                ZDOID id = z.GetZDOID(ZdoTarget);
                GameObject target = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
                m_target = target ? target.GetComponent<Character>() : null;
            }
            bool alive = m_target && !m_target.IsDead();
            if (alive) Fit();
            if (!m_nview.IsOwner()) return;
            float until = z.GetFloat(ZdoUntil, 0f);
            if ((until > 0f && ZNet.instance.GetTimeSeconds() > until) || Time.time - m_born > 20f
                || (!alive && Time.time - m_born > 0.5f)) Shatter();
        }

        void Fit()
        {
            CapsuleCollider c = m_target.GetComponent<CapsuleCollider>();
            if (!c) return;
            Bounds b = c.bounds;
            // Hug the creature: a little wider than its capsule, as tall as it.
            float width = Mathf.Max(0.6f, Mathf.Max(b.size.x, b.size.z) * 1.1f);
            float height = Mathf.Max(0.8f, b.size.y);
            transform.SetPositionAndRotation(
                new Vector3(b.center.x, b.min.y, b.center.z),
                Quaternion.Euler(0f, m_target.transform.eulerAngles.y, 0f));
            transform.localScale = new Vector3(width, height, width);
            if (m_renderer && !m_renderer.enabled) m_renderer.enabled = true;
        }

        internal void Shatter()
        {
            if (m_shattered || !m_nview || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            m_shattered = true;
            LeviathanFrost.PlayShatter(m_renderer ? m_renderer.bounds.center : transform.position + Vector3.up * 0.5f);
            if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        }
    }
}
