using System;
using System.Globalization;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // Special 1 (the [F1] menu) for the bow: a fan of conjured blue
    // arrows at once, with no arrow and no pull.
    internal static class TalonVolley
    {
        public const string Section = "Talon Bow - Talon Volley";

        private const bool UseHitFrame = true;

        internal static Unlock VolleyUnlock;
        internal static ConfigEntry<int> Arrows;
        internal static ConfigEntry<float> FanDegrees, DamageFactor, Stamina, Cooldown;

        private static SpecialDef s_def;

        public static void BindConfig(ConfigFile cfg)
        {
            VolleyUnlock = Unlock.Bind(cfg, Section, "Talon volley", 2, "Special 1 (F1 > Controls > Special 1 key): the bow lets fly a fan of conjured blue arrows at once, no pull and no arrow needed. Off: the key does nothing with the Talon Bow.");

            Arrows = Cfg.Synced(cfg, Section, "Arrows", 5,
                "How many conjured arrows one volley fires.",
                new AcceptableValueRange<int>(1, 12));
            FanDegrees = Cfg.Synced(cfg, Section, "Fan degrees", 20f,
                "How wide the fan is, from the left arrow to the right one.",
                new AcceptableValueRange<float>(0f, 90f));
            DamageFactor = Cfg.Synced(cfg, Section, "Damage factor", 1f,
                "Each arrow's damage as a multiple of the bow's own pierce (times your skill roll, as any shot).",
                new AcceptableValueRange<float>(0f, 5f));
            Stamina = Cfg.Synced(cfg, Section, "Stamina", 25f,
                "Stamina per use (less with the Bows skill, as for any attack).",
                new AcceptableValueRange<float>(0f, 100f));
            Cooldown = Cfg.Synced(cfg, Section, "Cooldown seconds", 12f,
                "Seconds before the next Talon Volley. It starts when the arrows leave the bow, so an interrupted volley costs none.",
                new AcceptableValueRange<float>(0f, 120f));
        }

        public static void Register()
        {
            var bow = TalonBow.ItemPrefab;
            var sh = bow ? bow.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
            if (sh?.m_attack == null || !TalonArrow.CanFire)
            {
                Jotunn.Logger.LogWarning("Talon Volley: the Talon Bow or its conjured arrow is not available; special not registered");
                return;
            }
            string anim = string.IsNullOrEmpty(sh.m_attack.m_attackAnimation) ? "bow_fire" : sh.m_attack.m_attackAnimation;
            var attack = SpecialAttacks.NoDamageTemplate(sh.m_attack, anim, Stamina.Value);

            s_def = new SpecialDef
            {
                Id = "Talon1",
                NameToken = "$oly_special_volley",
                WeaponId = 15,
                Slot = 1,
                IsOurs = TalonBow.IsOurs,
                Unlock = VolleyUnlock,
                Template = attack,
                Stamina = () => Stamina.Value,
                StaminaAtHit = false,
                Cooldown = () => Cooldown.Value,
                // not while a pull is in progress
                CanStart = (p, item) => !(p.GetAttackDrawPercentage() > 0f) && TalonArrow.CanFire ? null : "",
                OnHit = OnHit,
                Throws = false,
                HitAtEndIfMissed = true,
                OnStarted = UseHitFrame ? null : OnStartedLate,
                Icon = SpecialAttacks.Icon("OLY_TalonBow"),
            };
            SpecialController.Register(s_def);
            UnlockTooltips.Register(15, TooltipLine);
        }

        // Faces the camera, then after a short delay starts the cooldown and fires,
        // as long as the bow is still in hand.
        private static void OnStartedLate(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (p) SpecialController.FaceCamera(p);
            ArsenalQueue.Add(() =>
            {
                if (!p || p.IsDead() || p.GetCurrentWeapon() != w) return;
                SpecialController.SetCooldown(p, s_def, Cooldown.Value);
                OnHit(p, w, a);
            }, 0.15f);
        }

        private static void OnHit(Player p, ItemDrop.ItemData w, Attack a)
        {
            if (!p || w?.m_shared == null || a == null) return;
            DraupnirSpecials.ThrowPoint(p, a, out Vector3 pos, out Vector3 fwd);
            int n = Mathf.Max(1, Arrows.Value);
            float fan = FanDegrees.Value, factor = DamageFactor.Value;
            int fired = 0;
            for (int i = 0; i < n; i++)
            {
                float ang = n == 1 ? 0f : -fan / 2f + i * fan / (n - 1);
                Vector3 dir = Quaternion.AngleAxis(ang, Vector3.up) * fwd;
                if (TalonArrow.Fire(p, w, pos, dir, factor)) fired++;
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
                Jotunn.Logger.LogInfo($"Talon Volley: {fired} arrows in a {fan:0.#} degree fan");
        }

        private static void TooltipLine(TipLines t)
        {
            SpecialController.Tip(t, s_def,
                LocalizationManager.Instance.TryTranslate("$oly_special_volley_tip")
                    .Replace("{0}", TipLines.V(Arrows.Value.ToString(CultureInfo.InvariantCulture)))
                    .Replace("{1}", TipLines.V(FanDegrees.Value.ToString("0.#", CultureInfo.InvariantCulture))));
        }
    }

    // The bow's ammunition trick: Attack.HaveAmmo and Attack.EquipAmmoItem pass for the Talon Bow
    // while one of its special projectile attacks runs, and Attack.UseAmmo then takes no arrow
    // from the inventory.
    internal static class TalonAmmo
    {
        private static bool s_free;

        // Called by the SpecialController on an attack of a player weapon
        internal static bool Enter(ItemDrop.ItemData weapon, Attack attack)
        {
            if (attack == null || attack.m_attackType != Attack.AttackType.Projectile
                || !TalonBow.IsOurs(weapon)) return false;
            s_free = true;
            return true;
        }
        internal static void Exit() => s_free = false;

        private static MethodBase Find(string name)
        {
            var m = AccessTools.Method(typeof(Attack), name);
            if (m == null) Jotunn.Logger.LogWarning($"Talon Bow: Attack.{name} not found (game update?): its specials need an arrow");
            return m;
        }

        [HarmonyPatch]
        private static class HaveAmmoPatch
        {
            private static MethodBase s_target;
            [HarmonyPrepare] private static bool Prepare() => (s_target = s_target ?? Find("HaveAmmo")) != null;
            [HarmonyTargetMethod] private static MethodBase Target() => s_target;

            private static bool Prefix(ItemDrop.ItemData weapon, ref bool __result)
            {
                if (!s_free || !TalonBow.IsOursFast(weapon)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class EquipAmmoPatch
        {
            private static MethodBase s_target;
            [HarmonyPrepare] private static bool Prepare() => (s_target = s_target ?? Find("EquipAmmoItem")) != null;
            [HarmonyTargetMethod] private static MethodBase Target() => s_target;

            private static bool Prefix(ItemDrop.ItemData weapon, ref bool __result)
            {
                if (!s_free || !TalonBow.IsOursFast(weapon)) return true;
                __result = true;
                return false;
            }
        }

        [HarmonyPatch]
        private static class UseAmmoPatch
        {
            private static MethodBase s_target;
            private static AccessTools.FieldRef<Attack, ItemDrop.ItemData> s_ammoItem;

            [HarmonyPrepare]
            private static bool Prepare()
            {
                s_target = s_target ?? Find("UseAmmo");
                if (s_target == null) return false;
                try { s_ammoItem = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_ammoItem"); }
                catch (Exception) { s_ammoItem = null; }
                return true;
            }
            [HarmonyTargetMethod] private static MethodBase Target() => s_target;

            private static bool Prefix(Attack __instance, ref ItemDrop.ItemData ammoItem, ref bool __result)
            {
                if (!s_free || __instance.m_attackType != Attack.AttackType.Projectile
                    || !TalonBow.IsOursFast(__instance.GetWeapon())) return true;
                ammoItem = null;               // the arrow is conjured: nothing leaves the inventory
                if (s_ammoItem != null) s_ammoItem(__instance) = null;
                __result = true;
                return false;
            }
        }
    }
    // The Talon Volley arrow: a clone of the wood arrow that leaves no item behind, with an
    // optional custom mesh and a trail streak whose look and length follow the bow's quality.
    internal static class TalonArrow
    {
        public const string Prefab = "OLY_TalonArrow";
        // quality look keys for the arrow and its streak
        public const string ArrowKey = "talonarrow";
        public const string TrailKey = "talontrail";

        private const string Source = "bow_projectile"; // the wood arrow
        private const string ArrowObj = "talon_arrow.obj";
        private const string TrailObj = "talon_arrow_trail.obj";
        private static GameObject s_prefab;
        // False when the clone could not be made: the Talon Volley is then not registered.
        public static bool CanFire => s_prefab != null;

        public static void CreatePrefab()
        {
            if (s_prefab) return;
            var source = PrefabManager.Instance.GetPrefab(Source);
            if (!source) { Jotunn.Logger.LogWarning("Talon Bow: no bow_projectile; the Talon Volley is off"); return; }

            var go = PrefabManager.Instance.CreateClonedPrefab(Prefab, source);
            if (!go) return;
            var proj = go.GetComponent<Projectile>();
            var nview = go.GetComponent<ZNetView>();
            if (!proj || !nview)
            {
                PrefabManager.Instance.DestroyPrefab(Prefab);
                Jotunn.Logger.LogWarning("Talon Bow: bow_projectile is not a networked projectile; the Talon Volley is off");
                return;
            }
            proj.m_respawnItemOnHit = false;
            proj.m_spawnItem = null;
            proj.m_spawnOnHit = null;
            proj.m_spawnOnTtl = false;
            proj.m_randomSpawnOnHit?.Clear();
            proj.m_canChangeVisuals = false;
            proj.m_ttl = 4f;
            proj.m_stayTTL = 0.6f;
            proj.m_hitNoise = 4f;
            proj.m_aoe = 0f;
            nview.m_persistent = false;

            var look = go.AddComponent<OlyTalonArrowLook>();
            try { BuildLook(go, proj, look); }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"OLY_TalonArrow: our look failed ({ex.Message}); the wood arrow's look stays"); }
            PrefabManager.Instance.AddPrefab(go);
            s_prefab = go;
        }

        // Hides the wood arrow's renderers and particles and puts the custom mesh in as the
        // projectile's visual, with the trail streak behind its nock when that mesh is present.
        // A missing arrow mesh keeps the wood arrow's look.
        private static void BuildLook(GameObject go, Projectile proj, OlyTalonArrowLook look)
        {
            if (!TalonFx.TryLoad(ArrowObj, out var mesh, out var arrowSlots))
            { Jotunn.Logger.LogInfo($"{ArrowObj} not found yet: the Talon Volley shows wood arrows (it works the same)"); return; }

            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            foreach (var r in go.GetComponentsInChildren<ParticleSystem>(true))
            { var em = r.emission; em.enabled = false; }
            // Quality-levelled materials over the bow's template material, or plain ones without it
            var tmpl = TalonBow.TemplateMaterial();
            Material[] mats = tmpl
                ? QualityLooks.Build(ArrowKey, tmpl, arrowSlots, ArrowSurfaces)[0]
                : TalonFx.Build(arrowSlots, ArrowSurfaces(1), "");
            var visual = TalonFx.Child(go.transform, "talon_arrow", mesh, mats, Vector3.zero, Quaternion.identity);
            proj.m_visual = visual;
            look.m_arrow = visual.GetComponent<Renderer>();
            if (TalonFx.TryLoad(TrailObj, out var trailMesh, out var trailSlots))
            {
                var trailMats = tmpl
                    ? QualityLooks.Build(TrailKey, tmpl, trailSlots, ArrowSurfaces)[0]
                    : TalonFx.Build(trailSlots, ArrowSurfaces(1), "");
                var bounds = mesh.bounds; // z minimum = the nock
                var streak = TalonFx.Child(go.transform, "talon_trail", trailMesh, trailMats,
                    new Vector3(0f, 0f, bounds.min.z), Quaternion.identity);
                look.m_trail = streak.transform;
                look.m_trailRenderer = streak.GetComponent<Renderer>();
            }
        }

        // Per-surface material values for the arrow and its streak at a quality level:
        // textures from level 2 up, a white glow scaled by the level where a glow texture exists.
        private static System.Collections.Generic.Dictionary<string, SurfaceSpec> ArrowSurfaces(int q)
        {
            int level = Mathf.Max(2, Quality.Clamp(q));
            Color gild = Color.white * TalonFx.GlowAt(q);
            gild.a = 1f;
            string glow = WeaponVisuals.HasTexture($"OLY_TalonArrow_Glow_Q{level}") ? $"OLY_TalonArrow_Glow_Q{level}" : null;
            string trailGlow = WeaponVisuals.HasTexture("OLY_TalonTrail_Glow") ? "OLY_TalonTrail_Glow" : null;
            return new System.Collections.Generic.Dictionary<string, SurfaceSpec>
            {
                [TalonArrow.Prefab] = new SurfaceSpec
                {
                    Texture = WeaponVisuals.TextureOr($"OLY_TalonArrow_Q{level}", "OLY_TalonArrow_Q2"),
                    Metallic = 0.3f, Glossiness = 0.4f,
                    EmissionTexture = glow, Emission = glow != null ? gild : Color.black
                },
                ["OLY_TalonTrail"] = new SurfaceSpec
                {
                    Texture = "OLY_TalonTrail", Metallic = 0f, Glossiness = 0.1f,
                    EmissionTexture = trailGlow, Emission = trailGlow != null ? gild : Color.black
                }
            };
        }

        // Streak length (m) per look level; levels below 3 take the level 2 length.
        internal static float TrailLength(int q)
        {
            switch (QualityLooks.LookLevel(q))
            {
                case 3: return TalonBow.TrailL3?.Value ?? 0.9f;
                case 4: return TalonBow.TrailL4?.Value ?? 1.4f;
                default: return TalonBow.TrailL2?.Value ?? 0.5f;
            }
        }

        // ZDO key carrying the bow's quality to every copy of the arrow
        internal static readonly int ZdoLevel = "oly_talon_q".GetStableHashCode();

        // Direction is normalized here; factor multiplies the bow's own pierce (times the
        // skill roll). markHash: a status effect applied on hit, with a message to the
        // local shooter; 0 = none.
        public static bool Fire(Player p, ItemDrop.ItemData w, Vector3 pos, Vector3 dir, float factor, int markHash = 0)
        {
            if (!s_prefab || !p || w == null) return false;
            dir = dir.sqrMagnitude > 1e-6f ? dir.normalized : p.transform.forward;
            var go = UnityEngine.Object.Instantiate(s_prefab, pos, Quaternion.LookRotation(dir));
            var nview = go.GetComponent<ZNetView>();
            if (nview && nview.IsValid()) nview.GetZDO().Set(ZdoLevel, Quality.Of(w));

            var hit = HitBuilder.Thrown(p, w, null, Vector3.zero, dir, factor);
            var proj = go.GetComponent<Projectile>();
            if (markHash != 0)
            {
                hit.m_statusEffectHash = markHash;
                proj.m_onHit = (collider, _, __) => SayMarked(p, collider);
            }
            proj.Setup(p, dir * TalonBow.ArrowSpeed, TalonBow.Quiet ? 4f : 8f, hit, w, null);
            return true;
        }

        private static void SayMarked(Player p, Collider collider)
        {
            try
            {
                if (!p || p != Player.m_localPlayer || !collider) return;
                var hitObj = Projectile.FindHitObject(collider);
                var target = hitObj ? hitObj.GetComponent<Character>() : null;
                if (!target || target.IsPlayer() || target.IsTamed() || target.IsDead()) return;
                p.Message(MessageHud.MessageType.TopLeft,
                    Jotunn.Managers.LocalizationManager.Instance.TryTranslate("$oly_talon_marked"));
            }
            catch (Exception) { /* feedback only */ }
        }
    }

    // Applies the arrow's quality look once the level has arrived through the ZDO,
    // or after a second without it, then turns itself off.
    internal class OlyTalonArrowLook : MonoBehaviour
    {
        public Renderer m_arrow, m_trailRenderer;
        public Transform m_trail;
        private ZNetView m_nview;
        private float m_waited;
        private bool m_done;

        private void Start() { m_nview = GetComponent<ZNetView>(); TryApply(); }
        private void Update() { if (!m_done) { m_waited += Time.deltaTime; TryApply(); } }
        private void TryApply()
        {
            int q = m_nview && m_nview.IsValid() ? m_nview.GetZDO().GetInt(TalonArrow.ZdoLevel, 0) : 0;
            if (q <= 0 && m_waited < 1f) return; // not yet replicated
            m_done = true;
            enabled = false;
            q = Quality.Clamp(q);
            if (m_arrow) QualityLooks.ApplyTo(TalonArrow.ArrowKey, q, m_arrow);
            if (m_trailRenderer) QualityLooks.ApplyTo(TalonArrow.TrailKey, q, m_trailRenderer);
            // A streak length of about zero hides the streak
            if (m_trail)
            {
                float len = TalonArrow.TrailLength(q);
                m_trail.gameObject.SetActive(len > 0.01f);
                m_trail.localScale = new Vector3(1f, 1f, Mathf.Max(0.01f, len));
            }
        }
    }
    // The bow's draw: Steady aim or Swift draw shortens the pull, Steady aim also holds a full
    // pull without stamina, and a full pull zooms the camera in.
    internal static class TalonDraw
    {
        private static AccessTools.FieldRef<GameCamera, float> s_fovBase;
        private static AccessTools.FieldRef<GameCamera, float> s_fovTarget;
        private static bool s_bound, s_ok;
        private static bool s_zoomed;        // our zoom is on
        private static float s_zoomTarget;   // the FOV our zoom set, to leave a foreign change alone
        private static bool s_warned;        // failure warns once, not every frame

        // Fraction of the pull kept (1 = no bonus)
        internal static float PullFactor(ItemDrop.ItemData w)
        {
            float bonus = 0f;
            // defaults 35 and 20 percent
            if (TalonBow.SteadyAim != null && TalonBow.SteadyAim.At(w)) bonus = TalonBow.SteadyPercent?.Value ?? 35f;
            else if (TalonBow.SwiftDraw != null && TalonBow.SwiftDraw.At(w)) bonus = TalonBow.SwiftPercent?.Value ?? 20f;
            return Mathf.Clamp(1f - bonus / 100f, 0.1f, 1f);
        }

        // Zooms in while the local player holds a full pull of the Talon Bow and zooms back out
        // after, unless something else changed the FOV in between.
        public static void Tick()
        {
            try
            {
                var cam = GameCamera.instance;
                bool want = false;
                var p = Player.m_localPlayer;
                if (cam && p && !p.IsDead() && TalonBow.ZoomAtFullPull != null && TalonBow.ZoomAtFullPull.Value)
                {
                    want = TalonBow.IsOursFast(p.GetCurrentWeapon())
                        && p.GetAttackDrawPercentage() >= 1f;
                }
                if (want == s_zoomed || !cam) return;
                if (!Bind()) return;
                if (want)
                {
                    // Only a camera whose FOV is settled
                    float baseFov = s_fovBase(cam), current = s_fovTarget(cam);
                    if (baseFov != 0f && Mathf.Abs(current - baseFov) > 0.01f) return;
                    s_zoomTarget = (baseFov != 0f ? baseFov : cam.m_fov)
                                   * Mathf.Clamp(TalonBow.ZoomAmount?.Value ?? 0.85f, 0.5f, 1f);
                    cam.SetTempFOV(s_zoomTarget, 0.15f);
                    s_zoomed = true;
                }
                else
                {
                    s_zoomed = false;
                    if (Mathf.Abs(s_fovTarget(cam) - s_zoomTarget) < 0.01f) cam.ResetTempFOV();
                }
            }
            catch (Exception ex)
            {
                s_zoomed = false;
                if (!s_warned) Jotunn.Logger.LogWarning($"Talon Bow: zoom failed: {ex.Message}");
                s_warned = true;
            }
        }

        private static bool Bind()
        {
            if (s_bound) return s_ok;
            s_bound = true;
            try
            {
                s_fovBase = AccessTools.FieldRefAccess<GameCamera, float>("m_fovBase");
                s_fovTarget = AccessTools.FieldRefAccess<GameCamera, float>("m_fovTarget");
                s_ok = true;
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning($"Talon Bow: zoom at full pull is off (a camera member is missing: {ex.Message})"); }
            return s_ok;
        }

        // Shorter pull: the draw fraction is divided by the pull factor.
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.GetAttackDrawPercentage))]
        private static class DrawPercentPatch
        {
            [HarmonyPriority(Priority.Low)]
            private static void Postfix(Humanoid __instance, ref float __result)
            {
                if (__result <= 0f || __result >= 1f) return;
                var item = __instance.GetCurrentWeapon();
                if (!TalonBow.IsOursFast(item)) return;
                float factor = TalonDraw.PullFactor(item);
                if (factor < 1f) __result = Mathf.Clamp01(__result / factor);
            }
        }

        // Steady aim: holding a full pull costs no stamina, unless the free hold is switched off.
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        private static class DrawDrainPatch
        {
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                if (__result <= 0f || !TalonBow.IsOursFast(__instance)) return;
                if (TalonBow.SteadyAim == null || !TalonBow.SteadyAim.At(__instance)) return;
                if (TalonBow.FreeHold != null && !TalonBow.FreeHold.Value) return;
                var p = Player.m_localPlayer;
                if (p && p.GetCurrentWeapon() == __instance && p.GetAttackDrawPercentage() >= 1f) __result = 0f;
            }
        }
    }
}
