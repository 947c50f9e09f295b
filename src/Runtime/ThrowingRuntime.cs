using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using OlympianArsenal.Weapons;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Base for a thrown weapon's projectile. It holds the replicated phase, the pull state,
    /// the quality look, the trails and the damage sweep along a path.
    /// </summary>
    public abstract class ThrownWeapon : MonoBehaviour
    {
        // Last phase shown, -1 so the first Update always shows one.
        private ThrowPhase m_shownPhase = (ThrowPhase)(-1);

        /// <summary>Short name, the key for the quality looks.</summary>
        public string m_lookKey;
        /// <summary>The renderers that get the quality look.</summary>
        public Renderer[] m_lookRenderers;
        protected ZNetView m_nview;
        protected Projectile m_proj;
        /// <summary>The instance's trails, emitting only in the flight phases.</summary>
        protected ParticleSystem[] m_trails;
        private Player m_ownerPlayer;
        private ItemDrop.ItemData m_item;
        private ThrowDef m_def;
        private Player m_thrower;

        // Quality shown now. 0 until the ZDO carries one.
        private int m_shownQuality;

        /// <summary>Starts the return flight.</summary>
        internal abstract void BeginRecall();

        /// <summary>Runs on the thrower's client every frame.</summary>
        protected abstract void OwnerUpdate(ThrowPhase phase, float dt);

        /// <summary>The one who threw it, on the thrower's client. Null for everyone else.</summary>
        internal Player OwnerPlayer { get { return m_ownerPlayer; } }

        /// <summary>The inventory item behind this throw. Null for everyone else.</summary>
        internal ItemDrop.ItemData Item { get { return m_item; } }

        /// <summary>The throw's definition, null for everyone else.</summary>
        internal ThrowDef Def { get { return m_def; } }

        /// <summary>The phase the ZDO says, on every machine.</summary>
        internal ThrowPhase Phase
        {
            get
            {
                return m_nview && m_nview.IsValid()
                    ? (ThrowPhase)m_nview.GetZDO().GetInt(ThrowKeys.Phase, 0)
                    : ThrowPhase.InHand;
            }
        }

        /// <summary>Writes the phase to the ZDO, owner only. Leaving Stuck or Lying interrupts a pull.</summary>
        protected void SetPhase(ThrowPhase p)
        {
            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner())
                return;
            ThrowPhase was = Phase;
            if (was != p && (was == ThrowPhase.Stuck || was == ThrowPhase.Lying))
                InterruptPull();
            m_nview.GetZDO().Set(ThrowKeys.Phase, (int)p);
        }

        /// <summary>
        /// The weapon's pull toward its thrower, read on every client.
        /// </summary>
        internal bool Pulling
        {
            get
            {
                return (m_nview && m_nview.IsValid() &&
                        m_nview.GetZDO().GetInt(ThrowKeys.Pull, 0) != 0)
                    || (m_ownerPlayer && AutoRecallPaused);
            }
        }

        /// <summary>
        /// Tells the def that a running pull was cut short.
        /// </summary>
        internal void InterruptPull()
        {
            if (!m_ownerPlayer || m_def?.OnPullInterrupted == null || !Pulling)
                return;
            try { m_def.OnPullInterrupted(m_ownerPlayer, this); }
            catch (System.Exception e) { m_def.Failed(nameof(ThrowDef.OnPullInterrupted), e); }
        }

        /// <summary>True if this weapon flies itself and the Projectile is switched off.</summary>
        internal virtual bool OwnFlight => false;

        /// <summary>A weapon answering true holds its auto recall while it runs.</summary>
        internal virtual bool AutoRecallPaused => false;

        /// <summary>
        /// A weapon answering true keeps its auto recall from expiring.
        /// </summary>
        internal virtual bool HoldsAutoRecall => false;

        /// <summary>Radius of the damage sweep.</summary>
        protected virtual float SweepRadius => 0.35f;

        protected virtual void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_proj = GetComponent<Projectile>();
            m_trails = GetComponentsInChildren<ParticleSystem>(true);
        }

        /// <summary>
        /// Called by the thrower's Projectile.Setup postfix.
        /// </summary>
        internal virtual void OnThrown(Player p, ItemDrop.ItemData item, ThrowDef def,
            Vector3 vel, HitData hit)
        {
            m_ownerPlayer = p;
            m_item = item;
            m_def = def;

            if (m_nview && m_nview.IsValid())
            {
                ZDO z = m_nview.GetZDO();
                z.Set(ThrowKeys.Thrower, p.GetZDOID());
                z.Set(ThrowKeys.Quality, Quality.Of(item));
            }

            SetPhase(ThrowPhase.Flying);
            ThrowController.OnThrown(p, item, this);
        }

        /// <summary>Trails emit in the flying, returning and falling phases.</summary>
        protected virtual void ShowPhase(ThrowPhase phase)
        {
            bool on = phase == ThrowPhase.Flying || phase == ThrowPhase.Returning
                      || phase == ThrowPhase.Falling;
            if (m_trails == null)
                return;
            foreach (ParticleSystem p in m_trails)
                if (p)
                {
                    ParticleSystem.EmissionModule em = p.emission;
                    em.enabled = on;
                }
        }

        /// <summary>
        /// Every client, every frame.
        /// </summary>
        protected virtual void VisualUpdate(ThrowPhase phase, float dt) { }

        /// <summary>
        /// Whether the thrower reaches for the weapon in this phase, every client. Returning does,
        /// unless the def says otherwise.
        /// </summary>
        protected virtual bool ShouldReach(ThrowPhase phase)
        {
            return phase == ThrowPhase.Returning
                   && (m_def?.ReachForWeapon == null || m_def.ReachForWeapon());
        }

        /// <summary>The quality look, every client.</summary>
        protected virtual void ShowQuality(int quality)
        {
            if (!string.IsNullOrEmpty(m_lookKey) && m_lookRenderers != null && m_lookRenderers.Length > 0)
                QualityLooks.ApplyTo(m_lookKey, quality, m_lookRenderers);
        }

        protected void Update()
        {
            ThrowPhase phase = Phase;

            if (phase != m_shownPhase)
            {
                m_shownPhase = phase;
                ShowPhase(phase);
            }

            if (m_shownQuality == 0 && m_nview && m_nview.IsValid())
            {
                int q = m_nview.GetZDO().GetInt(ThrowKeys.Quality, 0);
                if (q > 0)
                {
                    m_shownQuality = q;
                    ShowQuality(Quality.Clamp(q));
                }
            }

            VisualUpdate(phase, Time.deltaTime);

            if (ShouldReach(phase))
            {
                Player thrower = Thrower();
                if (thrower)
                    ArmReach.Reach(thrower, base.transform.position);
            }

            if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || !m_ownerPlayer)
                return;

            OwnerUpdate(phase, Time.deltaTime);
        }

        // ------------------------------------------------------------------
        // helpers
        // ------------------------------------------------------------------

        protected Player Thrower()
        {
            if (m_ownerPlayer)
                return m_ownerPlayer;
            if (!m_thrower && m_nview && m_nview.IsValid() && ZNetScene.instance)
            {
                ZDOID id = m_nview.GetZDO().GetZDOID(ThrowKeys.Thrower);
                GameObject go = id.IsNone() ? null : ZNetScene.instance.FindInstance(id);
                m_thrower = go ? go.GetComponent<Player>() : null;
            }
            return m_thrower;
        }

        protected Vector3 HandPos()
        {
            VisEquipment ve = m_ownerPlayer ? m_ownerPlayer.GetVisEquipment() : null;
            return ve && ve.m_rightHand ? ve.m_rightHand.position : m_ownerPlayer.GetCenterPoint();
        }

        private readonly HashSet<GameObject> m_sweepHits = new HashSet<GameObject>();

        protected void ClearSweepHits() { m_sweepHits.Clear(); }

        /// <summary>
        /// Damages every valid character the sphere sweep from `from` to `to` touches, each one
        /// once until the hits are cleared.
        /// </summary>
        protected void SweepHits(Vector3 from, Vector3 to, float factor)
        {
            Vector3 seg = to - from;
            float len = seg.magnitude;
            if (len < 0.001f || m_item == null || !m_ownerPlayer)
                return;

            int n = Physics.SphereCastNonAlloc(from, SweepRadius, seg / len,
                                               s_hits, len, Targeting.CharMask,
                                               QueryTriggerInteraction.UseGlobal);
            for (int i = 0; i < n; i++)
            {
                Collider col = s_hits[i].collider;
                if (!col)
                    continue;
                GameObject go = Projectile.FindHitObject(col);
                Character ch = go ? go.GetComponent<Character>() : null;
                if (!ch || ch == m_ownerPlayer || !m_sweepHits.Add(go))
                    continue;
                if (!Targeting.IsValidTarget(m_ownerPlayer, ch))
                    continue;

                Vector3 point = s_hits[i].distance == 0f ? from : s_hits[i].point;
                HitData hit = HitBuilder.Thrown(m_ownerPlayer, m_item, col, point, seg / len, factor);
                if (m_def?.ModifyReturnHit != null)
                {
                    try { m_def.ModifyReturnHit(hit, m_item); }
                    catch (System.Exception e) { m_def.Failed(nameof(ThrowDef.ModifyReturnHit), e); }
                }
                ch.Damage(hit);
                m_item.m_shared.m_hitEffect.Create(point, Quaternion.identity,
                    null, 1f, -1, ch.GetZDOID());
                m_ownerPlayer.RaiseSkill(m_item.m_shared.m_skillType, 1f);
            }
        }

        /// <summary>Runs the throw's ModifyThrownHit.</summary>
        protected void ModifyThrownHit(HitData hit)
        {
            if (m_def?.ModifyThrownHit == null || hit == null)
                return;
            try { m_def.ModifyThrownHit(hit, m_item); }
            catch (System.Exception e) { m_def.Failed(nameof(ThrowDef.ModifyThrownHit), e); }
        }

        /// <summary>Runs the throw's OnThrownHitCharacter.</summary>
        protected void ThrownHitCharacter(Character ch)
        {
            if (m_def?.OnThrownHitCharacter == null || !ch)
                return;
            try { m_def.OnThrownHitCharacter(this, ch); }
            catch (System.Exception e) { m_def.Failed(nameof(ThrowDef.OnThrownHitCharacter), e); }
        }

        /// <summary>Sets the Projectile's velocity.</summary>
        protected void NetVel(Vector3 v)
        {
            if (m_proj)
                ThrowAcc.ProjVel(m_proj) = v;
        }

        private static readonly RaycastHit[] s_hits = new RaycastHit[16];

        protected virtual void OnDestroy()
        {
            Player thrower = m_ownerPlayer ? m_ownerPlayer : m_thrower;
            if (thrower)
                ArmReach.Release(thrower);
            if (m_ownerPlayer)
                ThrowController.OnProjectileGone(this);
        }
    }

    /// <summary>
    /// Harmony patches that hook our throwable weapons into projectiles, attacks, equipment,
    /// death and teleport.
    /// </summary>
    [HarmonyPatch]
    internal static class ThrowPatches
    {
        private const string EpicLootGuid = "randyknapp.mods.epicloot";

        private static bool IsOurWeapon(ItemDrop.ItemData w)
        {
            return w?.m_shared != null
                && (ThrowRegistry.TryGet(w, out _)
                    || LeviathanAxe.IsOurs(w)
                    || Mjolnir.IsOurs(w)
                    || BladesOfChaos.IsOurs(w)
                    || BladeOfOlympus.IsOurs(w)
                    || HuldraPick.IsOurs(w)
                    || Draupnir.IsOurs(w));
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static void Projectile_Setup(Projectile __instance, Character owner,
                                             Vector3 velocity, HitData hitData,
                                             ItemDrop.ItemData item)
        {
            if (!IsOurWeapon(item))
                return;

            // Our weapons never spawn or respawn an item drop.
            __instance.m_spawnItem = null;
            __instance.m_respawnItemOnHit = false;

            if (__instance.TryGetComponent(out DraupnirSpear ring))
            {
                // The ring flies itself.
                __instance.enabled = false;
                // Only the local thrower's copy launches.
                if (owner is Player rp && rp == Player.m_localPlayer
                    && Draupnir.IsOurs(item))
                    ring.Launch(rp, item, velocity, hitData?.Clone(),
                                DraupnirSpear.Kind.Throw, DraupnirSpear.ThrowFactor, true, true);
                return;
            }

            if (!ThrowRegistry.TryGet(item, out ThrowDef def)
                || !__instance.TryGetComponent(out ThrownWeapon weapon))
                return;

            if (weapon.OwnFlight)
                __instance.enabled = false;

            if (owner is not Player player || player != Player.m_localPlayer)
                return;

            if (def.OnProjectileSetup != null)
            {
                try { def.OnProjectileSetup(__instance, item); }
                catch (System.Exception e) { def.Failed(nameof(ThrowDef.OnProjectileSetup), e); }
            }

            weapon.OnThrown(player, item, def, velocity, hitData?.Clone());
        }

        /// <summary>
        /// Strips the spinning children and the area damage from our thrown projectiles.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix, HarmonyPatch(typeof(Attack), nameof(Attack.ProjectileAttackTriggered))]
        private static void Attack_ProjectileAttackTriggered(Attack __instance)
        {
            ItemDrop.ItemData weapon = __instance.GetWeapon();
            if (weapon == null || !weapon.m_lastProjectile)
                return;

            bool ours = ThrowRegistry.TryGet(weapon, out _)
                        && weapon.m_lastProjectile.TryGetComponent(out ThrownWeapon _);

            bool ring = Draupnir.IsOurs(weapon)
                        && weapon.m_lastProjectile.TryGetComponent(out DraupnirSpear _);

            if (!ours && !ring)
                return;

            foreach (GameObject spinny in GetTaggedChildren(weapon.m_lastProjectile.transform, "Spinny"))
                Object.Destroy(spinny);

            Projectile proj = weapon.m_lastProjectile.GetComponent<Projectile>();
            if (proj)
                proj.m_aoe = 0f;
        }

        private static List<GameObject> GetTaggedChildren(Transform parent, string tag)
        {
            List<GameObject> kids = new List<GameObject>();
            foreach (Transform child in parent)
                if (child.GetComponent(tag))
                    kids.Add(child.gameObject);
            return kids;
        }

        /// <summary>
        /// Our weapons are never consumed by their attack.
        /// </summary>
        [HarmonyPrefix, HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static void Attack_OnAttackTrigger(Attack __instance)
        {
            if (IsOurWeapon(__instance.GetWeapon()))
                __instance.m_consumeItem = false;
        }

        /// <summary>
        /// The original Humanoid.StartAttack, without our prefixes.
        /// </summary>
        [HarmonyReversePatch]
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool StartAttack_Original(Humanoid instance, Character target,
                                                 bool secondaryAttack)
        {
            return true;
        }

        /// <summary>
        /// Whether EpicLoot is loaded, read once at the first secondary that asks.
        /// </summary>
        private static bool? s_epicLoot;

        /// <summary>True when EpicLoot is loaded and the weapon is one of ours that may be magic.</summary>
        private static bool GuardSecondary(ItemDrop.ItemData w)
        {
            s_epicLoot ??= Chainloader.PluginInfos.ContainsKey(EpicLootGuid);
            return s_epicLoot.Value && IsOurWeapon(w) && MaybeMagic(w);
        }

        /// <summary>
        /// EpicLoot's ItemDataExtensions.IsMagic, bound by reflection at the first call.
        /// </summary>
        private static System.Func<ItemDrop.ItemData, bool> s_isMagic;
        private static bool s_isMagicBound;

        private static bool MaybeMagic(ItemDrop.ItemData w)
        {
            if (!s_isMagicBound)
            {
                s_isMagicBound = true;
                try
                {
                    System.Reflection.Assembly assembly =
                        Chainloader.PluginInfos.TryGetValue(EpicLootGuid, out PluginInfo info)
                            && info.Instance
                            ? info.Instance.GetType().Assembly
                            : null;
                    System.Type extensions = assembly?.GetType("EpicLoot.ItemDataExtensions");
                    System.Reflection.MethodInfo method = extensions != null
                        ? AccessTools.Method(extensions, "IsMagic",
                                             new[] { typeof(ItemDrop.ItemData) })
                        : null;
                    if (method != null && method.IsStatic && method.ReturnType == typeof(bool))
                        s_isMagic = AccessTools.MethodDelegate<System.Func<ItemDrop.ItemData, bool>>(method);
                    else
                        Logger.LogInfo("EpicLoot's IsMagic not found: every secondary attack of ours "
                                       + "keeps the Throwable guard");
                }
                catch (System.Exception e)
                {
                    Logger.LogInfo("EpicLoot's IsMagic not available (" + e.Message + "): every "
                                   + "secondary attack of ours keeps the Throwable guard");
                }
            }
            // Unbound or faulted keeps the guard.
            if (s_isMagic == null)
                return true;
            try { return s_isMagic(w); }
            catch { return true; }
        }

        /// <summary>
        /// Blocks attacks while a throw is away or the catch is locked, blocks secondaries on
        /// cooldown and runs guarded secondaries through the original.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static bool Humanoid_StartAttack(Humanoid __instance, Character target,
                                                 ref bool secondaryAttack, ref bool __result,
                                                 out bool __state)
        {
            __state = false;
            if (__instance != Player.m_localPlayer)
                return true;
            ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
            if (ThrowRegistry.TryGet(weapon, out ThrowDef def)
                && (ThrowController.IsAway(__instance, weapon)
                    || (def.ThrowIsSecondary && secondaryAttack
                        && ThrowController.CatchLocked)))
                __result = false;
            else if (secondaryAttack && SecondaryCooldowns.Blocked(__instance, weapon))
                __result = false;
            else if (secondaryAttack && GuardSecondary(weapon))
                __result = StartAttack_Original(__instance, target, true);
            else
                return true;
            // Held here and restored by the postfix.
            __state = secondaryAttack;
            secondaryAttack = false;
            return false;
        }

        /// <summary>Restores a held secondary and starts its cooldown when the attack began.</summary>
        [HarmonyPriority(Priority.First)]
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static void Humanoid_StartAttack_Restore(Humanoid __instance,
                                                         ref bool secondaryAttack, bool __result,
                                                         bool __state)
        {
            if (__state)
                secondaryAttack = true;
            if (secondaryAttack && __result && __instance == Player.m_localPlayer)
            {
                try { SecondaryCooldowns.Started(__instance, __instance.GetCurrentWeapon()); }
                catch (System.Exception e)
                { Logger.LogWarning("secondary cooldown failed to start: " + e.Message); }
            }
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static void Humanoid_UnequipItem(Humanoid __instance, ItemDrop.ItemData item)
        {
            if (item != null && ThrowController.IsAway(__instance, item))
                ThrowController.ForceReturn(local: false);
        }

        /// <summary>
        /// Lets the throw controller reapply its look after every equipment setup.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Humanoid), nameof(Humanoid.SetupVisEquipment))]
        private static void Humanoid_SetupVisEquipment(Humanoid __instance, VisEquipment visEq,
                                                       bool isRagdoll)
        {
            if (!isRagdoll && visEq)
                ThrowController.Reapply(__instance, visEq);
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        private static void Player_OnDeath(Player __instance)
        {
            if (ThrowController.IsAwayFor(__instance))
                ThrowController.ForceReturn(local: true);

            if (__instance == Player.m_localPlayer)
                DraupnirSpears.ClearAll(stopSound: true);
        }

        /// <summary>
        /// A successful teleport brings an away throw back and clears Draupnir's spears.
        /// </summary>
        [HarmonyPostfix, HarmonyPatch(typeof(Player), nameof(Player.TeleportTo))]
        private static void Player_TeleportTo(Player __instance, bool __result)
        {
            if (__result && ThrowController.IsAwayFor(__instance))
                ThrowController.ForceReturn(local: true);

            if (__result && __instance == Player.m_localPlayer)
                DraupnirSpears.ClearAll(stopSound: true);
        }
    }

    /// <summary>
    /// Keeps a throw key from also opening the radial menu.
    /// </summary>
    [HarmonyPatch]
    internal static class ThrowRadialPatch
    {
        private static bool Prepare()
        {
            if (AccessTools.Method(typeof(Player), nameof(Player.HandleRadialInput)) != null)
                return true;
            Logger.LogWarning("Player.HandleRadialInput not found: Mjolnir's throw key "
                              + "will also open the radial menu");
            return false;
        }

        [HarmonyPrefix, HarmonyPatch(typeof(Player), nameof(Player.HandleRadialInput))]
        private static void Player_HandleRadialInput(Player __instance)
        {
            try
            {
                if (__instance != Player.m_localPlayer || Hud.InRadial())
                    return;

                // A held throwable's own throw key, when it overrides the radial.
                for (int i = 0; i < ThrowRegistry.Count; i++)
                {
                    ThrowDef d = ThrowRegistry.At(i);
                    if (d.ThrowButton != null && ZInput.GetButtonDown(d.ThrowButton.Name)
                        && (d.ThrowKeyOverridesRadial != null
                                ? d.ThrowKeyOverridesRadial()
                                : d.ThrowButton == Controls.MjolnirThrowButton
                                  && Controls.ThrowKeyOverridesRadial.Value)
                        && d.IsOurs(__instance.GetCurrentWeapon()))
                    {
                        ZInput.ResetButtonStatus("OpenRadial");
                        return;
                    }
                }

                // The throw key with Draupnir held, or when the anchor wants it.
                ButtonConfig toss = Controls.MjolnirThrowButton;
                if (toss != null && Controls.ThrowKeyOverridesRadial != null
                    && Controls.ThrowKeyOverridesRadial.Value
                    && ZInput.GetButtonDown(toss.Name)
                    && (Draupnir.IsOurs(__instance.GetCurrentWeapon()) || NemeanAnchor.Wants(__instance)))
                    ZInput.ResetButtonStatus("OpenRadial");
            }
            catch (System.Exception e)
            {
                Logger.LogDebug("radial override skipped: " + e.Message);
            }
        }
    }

    internal static class ThrowKeys
    {
        /// <summary>ThrowPhase.</summary>
        public static readonly int Phase = "oly_throw_phase".GetStableHashCode();

        /// <summary>
        /// The thrower's ZDO id.
        /// </summary>
        public static readonly KeyValuePair<int, int> Thrower = ZDO.GetHashZDOID("oly_throw_thrower");

        /// <summary>The item's quality, set at the launch.</summary>
        public static readonly int Quality = "oly_throw_q".GetStableHashCode();

        /// <summary>
        /// 1 while the weapon is being pulled toward its owner.
        /// </summary>
        public static readonly int Pull = "oly_throw_pull".GetStableHashCode();

        /// <summary>Storm flag.</summary>
        public static readonly int Storm = "oly_throw_storm".GetStableHashCode();
    }

    /// <summary>
    /// Private fields this mod reads by name.
    /// </summary>
    internal static class ThrowAcc
    {
        public static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
            AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");

        public static readonly AccessTools.FieldRef<VisEquipment, int> VisRightHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItem");

        public static readonly AccessTools.FieldRef<VisEquipment, int> VisRightQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_rightItemQuality");

        public static readonly AccessTools.FieldRef<Projectile, bool> ProjDidHit =
            AccessTools.FieldRefAccess<Projectile, bool>("m_didHit");

        public static readonly AccessTools.FieldRef<Projectile, Vector3> ProjVel =
            AccessTools.FieldRefAccess<Projectile, Vector3>("m_vel");

        public static readonly AccessTools.FieldRef<Projectile, GameObject> ProjAttachParent =
            AccessTools.FieldRefAccess<Projectile, GameObject>("m_attachParent");
    }
}
