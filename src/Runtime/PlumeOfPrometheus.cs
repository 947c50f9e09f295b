using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Plume of Prometheus, the Blades of Chaos' first special: the blades go to a reverse grip
    /// for a two-handed plunge and, on landing, a ring of fire burns and throws every foe near
    /// you back. Creatures only, never buildings.
    /// </summary>
    internal static class PlumeOfPrometheus
    {
        public const string Section = "Blades of Chaos - Plume of Prometheus";

        internal static Unlock Plume;                                   // the F1 entry (Controls column)
        internal static ConfigEntry<float> Stamina, Cooldown, Radius, Ahead, DamageMult, StaggerMult, Knockback;
        internal static ConfigEntry<string> Animation;
        internal static ConfigEntry<bool> ReverseGrip;                  // off: the plunge stays in the normal grip
        internal static ConfigEntry<Vector3> GripAxis;                  // Debug: model fit → Chaos reverse grip axis

        // The plunge's attack animations: the sledges' overhead slam or Skoll and Hati's own leap.
        internal static readonly string[] Animations = { "swing_sledge", "dual_knives_secondary" };

        // The ring effect's prefab name and the burst's sound.
        public const string RingFx = "OLY_PlumeRing";
        private const string EmberSfx = "OLY_sfx_EmberBurst";

        private const float NovaWidth = 9f;                             // the nova effect's own width (m)
        private const float RingHeight = 0.5f;                          // the sweep's height above the feet
        private const float WallGap = 0.3f;                             // how far short of a wall the ring stops

        private static SpecialDef s_def;

        public static void BindConfig(ConfigFile cfg)
        {
            Plume = Unlock.Bind(cfg, Section, "Plume of Prometheus", 2, "Special 1 (F1 > Controls > Special 1 key): the blades flip to a reverse grip for a two-handed plunge, and a ring of fire burns and throws back the enemies around you. Creatures only, never buildings. Off: the key does nothing with the blades.");
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 35f, "Stamina per use (less with Knives skill, as for any attack). Spent when the plunge starts, as vanilla spends an attack's stamina.", new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 10f, "Seconds before the next Plume. It starts when the fire ring goes off, so a plunge that is interrupted costs no cooldown.", new AcceptableValueRange<float>(0f, 120f));
            Radius = Cfg.Synced(cfg, Section, "Fire ring radius", 4f, "Radius (m) of the fire ring. (Its look is sized from this value at start-up.)", new AcceptableValueRange<float>(1f, 8f));
            Ahead = Cfg.Synced(cfg, Section, "Fire ring distance ahead", 1f, "How far (m) in front of you the ring is centred (it still reaches behind you).", new AcceptableValueRange<float>(0f, 3f));
            DamageMult = Cfg.Synced(cfg, Section, "Damage multiplier", 1.25f, "The ring's damage as a multiple of the blades' damage (slash and fire), times your Knives skill.", new AcceptableValueRange<float>(0f, 5f));
            StaggerMult = Cfg.Synced(cfg, Section, "Stagger multiplier", 3f, "How hard the ring staggers (a normal hit: 1).", new AcceptableValueRange<float>(0f, 10f));
            Knockback = Cfg.Synced(cfg, Section, "Knockback multiplier", 6f, "How hard the ring throws enemies back, as a multiple of the blades' attack force.", new AcceptableValueRange<float>(0f, 20f));
            Animation = Cfg.Baked(cfg, Section, "Animation", Animations[0], "The plunge: swing_sledge = the two-handed sledges' overhead ground slam (lands at about 1.2 s); dual_knives_secondary = Skoll and Hati's own leap (lands at about 0.8 s).", new AcceptableValueList<string>(Animations));
            ReverseGrip = Cfg.Local(cfg, Section, "Reverse grip twirl", true, "The blades twirl into a reverse grip for the plunge. Off: they stay in the normal grip (your own view). Changes live.");
            GripAxis = Cfg.Advanced(cfg, "Debug: model fit", "Chaos reverse grip axis", Vector3.right, "The axis (in the blade's own frame) the Plume's half turn spins the blades about: x = across the edge, y = through the flat. Changes live.");
            PushGrip();
            ReverseGrip.SettingChanged += (_, __) => PushGrip();
            GripAxis.SettingChanged += (_, __) => PushGrip();
        }

        private static void PushGrip()
        {
            PlumeGrip.Twirl = ReverseGrip == null || ReverseGrip.Value;
            if (GripAxis != null) PlumeGrip.Axis = GripAxis.Value;
        }

        public static void Register()
        {
            Attack template = BuildTemplate();
            s_fx = BuildEffects();
            s_def = new SpecialDef
            {
                Id = "Chaos1", NameToken = "$oly_special_plume", WeaponId = 2, Slot = 1,
                IsOurs = OlympianArsenal.Weapons.BladesOfChaos.IsOurs,
                Unlock = Plume, Template = template,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,                 // vanilla spends the attack's stamina at start, when the plunge begins
                Cooldown = () => Cooldown.Value,
                CanStart = null,
                OnHit = OnHit, Icon = BladesIcon(),
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(2, TooltipLine);
        }

        /// <summary>Skoll and Hati's secondary with the plunge's animation and stamina; the
        /// attack itself deals no damage (damage comes only from the ring).</summary>
        private static Attack BuildTemplate()
        {
            GameObject skol = PrefabManager.Cache.GetPrefab<GameObject>("KnifeSkollAndHati");
            Attack src = skol ? skol.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack : null;
            if (src == null) Jotunn.Logger.LogWarning("Plume of Prometheus: Skoll and Hati's secondary not found; using a plain attack");
            string anim = Animation?.Value?.Trim();
            return SpecialAttacks.NoDamageTemplate(src, System.Array.IndexOf(Animations, anim) >= 0 ? anim : Animations[0], Stamina.Value);
        }

        /// <summary>The ring's look and sound: the Fire Skeleton's nova without its ground poof,
        /// its haze hidden, scaled to the ring's radius with its lights and flicker shortened,
        /// plus the ember burst's sound.</summary>
        private static EffectList BuildEffects()
        {
            List<EffectList.EffectData> seq = new List<EffectList.EffectData>();
            GameObject ring = Effects.BuildEffect(RingFx, "fx_fireskeleton_nova", go =>
            {
                Effects.RemoveChildren(go, "ground_poof");
                // Particles scale with the hierarchy, so the ring's scale below sizes them too.
                foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
                {
                    ParticleSystemRenderer ren = ps.GetComponent<ParticleSystemRenderer>();
                    if (ren && StormWind.IsHaze(ren))      // the haze is hidden
                    {
                        ParticleSystem.EmissionModule dark = ps.emission;
                        dark.enabled = false;
                        ren.enabled = false;
                        continue;
                    }
                    ParticleSystem.MainModule main = ps.main;
                    main.scalingMode = ParticleSystemScalingMode.Hierarchy;
                }
                // The nova is sized to the configured radius (its own width is 9 m).
                float want = Radius != null ? Radius.Value : 4f;
                go.transform.localScale = Vector3.one * Mathf.Clamp(want * 2f / 9f, 0.2f, 2f);
                foreach (Light l in go.GetComponentsInChildren<Light>(true))
                {
                    l.range = want * 1.5f;
                    l.intensity = Mathf.Min(l.intensity, 2.5f);
                }
                // The flickering lights go out quickly with the burst.
                foreach (LightFlicker lf in go.GetComponentsInChildren<LightFlicker>(true))
                { lf.m_fadeInDuration = 0f; lf.m_ttl = 1.1f; lf.m_fadeDuration = 0.6f; }
            });
            if (ring) seq.Add(new EffectList.EffectData { m_prefab = ring, m_enabled = true });
            GameObject ember = PrefabManager.Instance.GetPrefab(EmberSfx);     // the burst's sound
            if (ember && Effects.Unsafe(ember) == null)
                seq.Add(new EffectList.EffectData { m_prefab = ember, m_enabled = true });
            else Jotunn.Logger.LogWarning("Plume of Prometheus: OLY_sfx_EmberBurst not found; the fire ring is silent");
            EffectList fx = new EffectList { m_effectPrefabs = seq.ToArray() };
            return fx;
        }

        private static readonly List<Character> s_chars = new List<Character>();
        private static readonly List<Collider> s_cols = new List<Collider>();
        private static EffectList s_fx = new EffectList();

        private static Sprite BladesIcon()
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab("OLY_BladesOfChaos");
            Sprite[] icons = prefab ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_icons : null;
            return icons != null && icons.Length > 0 ? icons[0] : null;
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null) return;

            // The ring: in front of the player, pulled back short of a wall.
            Vector3 fwd = p.transform.forward; fwd.y = 0f;
            if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward;
            fwd.Normalize();
            float ahead = Ahead.Value;
            // The wall check runs from chest height.
            Vector3 eye = p.transform.position + Vector3.up * 0.8f;
            if (ahead > 0f && Physics.Raycast(eye, fwd, out RaycastHit hit, ahead + WallGap, Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore))
                ahead = Mathf.Max(0f, hit.distance - WallGap);
            Vector3 origin = p.transform.position + fwd * ahead;
            Vector3 center = origin + Vector3.up * RingHeight;    // the sweep's height, the ring's middle

            // The burst's look and sound.
            s_fx?.Create(origin, Quaternion.LookRotation(fwd), null, 1f, -1, p.GetZDOID());

            // Hit every foe in the ring: the blades' damage scaled by the player's skill and the
            // Plume's multipliers, with a strong push outward.
            a.m_forceMultiplier = Knockback.Value;
            float skill = p.GetRandomSkillFactor(w.m_shared.m_skillType);
            float dmg = DamageMult.Value, stagger = StaggerMult.Value;
            float b = 0f;
            int halt = Targeting.InSphere(p, center, Radius.Value, s_chars, s_cols);
            int n = 0;
            Vector3 mid = Vector3.zero;
            for (int i = 0; i < halt; i++)
            {
                Character c = s_chars[i];
                if (!c || c.IsDead() || !SpecialHits.IsFoe(p, c)) continue;
                if (StructureGuard.IsProtected(c.gameObject)) continue;
                HitData h = HitBuilder.Area(a, p, w, c, i < s_cols.Count ? s_cols[i] : null, center, skill, dmg, stagger);
                if (h.m_dir.sqrMagnitude < 1e-4f)
                {
                    Vector3 dir = c.transform.position - p.transform.position; dir.y = 0f;
                    h.m_dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : fwd; // overlapping centre: push straight ahead
                }
                h.m_backstabBonus = 1f;
                c.Damage(h);
                n++;
                mid += h.m_point;
                b = Mathf.Max(b, c.m_enemyAdrenalineMultiplier);
            }
            s_chars.Clear();
            s_cols.Clear();

            SpecialHits.Finish(a, p, w, n, n > 0 ? mid / n : center, b);

            if (Plugin.TraceAttacks?.Value == true)
                Jotunn.Logger.LogInfo($"Plume of Prometheus: {n} of {halt} in {Radius.Value:0.#} m hit (x{dmg}, stagger x{stagger}, push x{Knockback.Value})");
        }

        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def, Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_special_plume_tip").Replace("{0}", TipLines.V(Radius.Value.ToString("0.#"))));
        }
    }
}
