/*
 * Base component for a thrown projectile whose throw state lives in its ZDO: the phase, the
 * thrower, the quality and a pull flag. Every client runs Update, which redraws the trails and the
 * quality look when the ZDO changes and moves the thrower's arm. Only the owning client also runs
 * the subclass's OwnerUpdate, and only after OnThrown has stored the player, item and def.
 * Subclasses drive the return with SweepHits, which damages each character once until
 * ClearSweepHits. They can also call PlanSeek and then SeekPoint each frame to steer toward
 * planned targets and circle them for extra hits. Each def hook is wrapped so that an exception is
 * reported through Failed and does not escape.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Shared scaffolding for a thrown melee weapon. A concrete weapon supplies the transition
/// rules (BeginRecall) and the owner's per-frame logic (OwnerUpdate); everything else lives here.</summary>
public abstract class ThrownWeapon : MonoBehaviour
{
    public string m_lookKey;
    public Renderer[] m_lookRenderers;

    protected ZNetView m_nview;
    protected Projectile m_proj;
    protected ParticleSystem[] m_trails;

    private Player m_ownerPlayer;           // non-null only on the thrower's own client
    private ItemDrop.ItemData m_item;       // the thrown item
    private ThrowDef m_def;                 // the weapon's declaration
    private Player m_thrower;               // cache for non-owner clients
    /// <summary>
    /// 0 means no quality look has been applied yet, so Update keeps polling the ZDO until a
    /// positive value arrives.
    /// </summary>
    private int m_shownQuality;
    /// <summary>
    /// Starts at a value no phase has, so the first Update always calls ShowPhase, even for InHand.
    /// </summary>
    private ThrowPhase m_shownPhase = (ThrowPhase)(-1);
    /// <summary>
    /// Objects hit since the last ClearSweepHits. SeekPoint also reads this set to decide whether a
    /// target has been reached.
    /// </summary>
    private readonly HashSet<GameObject> m_sweepHits = new();

    internal Player OwnerPlayer => m_ownerPlayer;
    internal ItemDrop.ItemData Item => m_item;
    internal ThrowDef Def => m_def;

    /// <summary>Authoritative phase, read from the ZDO.</summary>
    internal ThrowPhase Phase =>
        m_nview == null || !m_nview.IsValid()
            ? ThrowPhase.InHand
            : (ThrowPhase)m_nview.GetZDO().GetInt(ThrowKeys.Phase);

    /// <summary>Owner-side phase change. Leaving Stuck or Lying interrupts a running pull.</summary>
    protected void SetPhase(ThrowPhase p)
    {
        // Only the ZDO owner writes the phase. On any other client this call does nothing.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        ThrowPhase old = Phase;
        // Runs before the new phase is written. A change into the same phase is not an
        // interruption.
        if (old != p && old is ThrowPhase.Stuck or ThrowPhase.Lying) InterruptPull();
        m_nview.GetZDO().Set(ThrowKeys.Phase, (int)p);
    }

    /// <summary>True while a pull runs on this weapon (ZDO flag) or, on the owner's client, while
    /// the auto-recall is paused.</summary>
    internal bool Pulling =>
        (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetInt(ThrowKeys.Pull) != 0) ||
        (m_ownerPlayer != null && AutoRecallPaused);

    /// <summary>Reports an interrupted pull through the def's OnPullInterrupted hook. No-op without
    /// an owner client or a running pull.</summary>
    internal void InterruptPull()
    {
        if (m_ownerPlayer == null || m_def?.OnPullInterrupted == null || !Pulling) return;
        // A hook exception is caught and reported through Failed, so a faulty def cannot break the
        // caller.
        try { m_def.OnPullInterrupted(m_ownerPlayer, this); }
        catch (System.Exception e) { m_def.Failed("OnPullInterrupted", e); }
    }

    /// <summary>True while this projectile owns its own movement; the Setup patch then disables
    /// the vanilla Projectile component.</summary>
    internal virtual bool OwnFlight => false;

    /// <summary>True while the player's armed auto-recall is suspended.</summary>
    internal virtual bool AutoRecallPaused => false;

    /// <summary>True while this weapon's own return state machine holds the armed recall.</summary>
    internal virtual bool HoldsAutoRecall => false;

    /// <summary>Radius of the recall sweep.</summary>
    protected virtual float SweepRadius => 0.35f;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_proj = GetComponent<Projectile>();
        // Includes inactive children, so trails on disabled objects can still be switched on and
        // off.
        m_trails = GetComponentsInChildren<ParticleSystem>(true);
    }

    /// <summary>Called on the thrower's client with the thrown item.</summary>
    internal virtual void OnThrown(Player p, ItemDrop.ItemData item, ThrowDef def, Vector3 vel, HitData hit)
    {
        // A non-null m_ownerPlayer is what later lets Update run OwnerUpdate and lets SweepHits
        // and PlanSeek act.
        m_ownerPlayer = p;
        m_item = item;
        m_def = def;
        if (m_nview != null && m_nview.IsValid())
        {
            ZDO z = m_nview.GetZDO();
            // Stamped into the ZDO so other clients can resolve the thrower in Thrower() and show
            // the quality look in Update.
            z.Set(ThrowKeys.Thrower, p.GetZDOID());
            z.Set(ThrowKeys.Quality, Quality.Of(item));
        }
        // SetPhase changes the phase only when this client owns the ZDO. The controller is told of
        // the throw in either case.
        SetPhase(ThrowPhase.Flying);
        ThrowController.OnThrown(p, item, this);
    }

    protected virtual void ShowPhase(ThrowPhase phase)
    {
        // Trails emit only in the three moving phases. In every other phase emission is off.
        bool flying = phase is ThrowPhase.Flying or ThrowPhase.Returning or ThrowPhase.Falling;
        if (m_trails == null) return;
        foreach (ParticleSystem ps in m_trails)
            if (ps)
            {
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = flying;   // emission off ⇒ already-spawned particles drain, then done
            }
    }

    /// <summary>Per-frame animation of the projectile's own parts, all phases.</summary>
    protected virtual void VisualUpdate(ThrowPhase phase, float dt) { }

    /// <summary>True while the thrower's arm should reach for the weapon: on the return, unless the
    /// def's ReachForWeapon says no.</summary>
    protected virtual bool ShouldReach(ThrowPhase phase) =>
        phase is ThrowPhase.Returning && (m_def?.ReachForWeapon == null || m_def.ReachForWeapon());

    /// <summary>Applies the quality look to the projectile's look renderers.</summary>
    protected virtual void ShowQuality(int quality)
    {
        // Without a look key or any look renderers, no quality look is applied.
        if (!string.IsNullOrEmpty(m_lookKey) && m_lookRenderers is { Length: > 0 })
            QualityLooks.ApplyTo(m_lookKey, quality, m_lookRenderers);
    }

    protected void Update()
    {
        ThrowPhase phase = Phase;

        // ShowPhase runs only when the phase changes, not every frame.
        if (phase != m_shownPhase)
        {
            m_shownPhase = phase;
            ShowPhase(phase);
        }

        // The quality stamp can arrive after the instance does.
        if (m_shownQuality == 0 && m_nview != null && m_nview.IsValid())
        {
            int q = m_nview.GetZDO().GetInt(ThrowKeys.Quality);
            if (q > 0)
            {
                m_shownQuality = q;
                // The raw value is kept so polling stops, while the clamped value is the one
                // shown.
                ShowQuality(Quality.Clamp(q));
            }
        }
        VisualUpdate(phase, Time.deltaTime);

        // Runs on every client. Thrower() lets non-owner clients find the thrower through the ZDO.
        if (ShouldReach(phase) && Thrower() is Player thrower && thrower)
            ArmReach.Reach(thrower, transform.position);

        // Only the weapon's owner runs the owner logic.
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || m_ownerPlayer == null) return;
        OwnerUpdate(phase, Time.deltaTime);
    }

    /// <summary>The weapon's per-frame transition rules; runs on the owner only.</summary>
    protected abstract void OwnerUpdate(ThrowPhase phase, float dt);

    /// <summary>Owner side: starts the weapon's return.</summary>
    internal abstract void BeginRecall();

    /// <summary>The thrower on any client: the owner player, else the player found by the thrower
    /// ZDOID, cached on first success.</summary>
    protected Player Thrower()
    {
        if (m_ownerPlayer != null) return m_ownerPlayer;
        // Only a missing cache triggers a lookup, so a failed lookup is retried on later calls.
        if (m_thrower == null && m_nview != null && m_nview.IsValid() && ZNetScene.instance != null)
        {
            ZDOID tid = m_nview.GetZDO().GetZDOID(ThrowKeys.Thrower);
            GameObject go = tid.IsNone() ? null : ZNetScene.instance.FindInstance(tid);
            m_thrower = go ? go.GetComponent<Player>() : null;
        }
        return m_thrower;
    }

    /// <summary>Current right-hand position of the owner, or his center point when no hand is
    /// attached.</summary>
    protected Vector3 HandPos()
    {
        VisEquipment vis = m_ownerPlayer ? m_ownerPlayer.GetVisEquipment() : null;
        // Falls back to the center point when the visual equipment or its right-hand bone is
        // missing.
        return vis != null && vis.m_rightHand != null ? vis.m_rightHand.position : m_ownerPlayer.GetCenterPoint();
    }

    protected void ClearSweepHits() => m_sweepHits.Clear();

    /// <summary>Sweeps a sphere from one point to another and hits each valid character once until
    /// ClearSweepHits.</summary>
    protected void SweepHits(Vector3 from, Vector3 to, float factor)
    {
        Vector3 d = to - from;
        float len = d.magnitude;
        // Segments shorter than 1 mm, and calls made before OnThrown has set the item and owner,
        // do nothing.
        if (len < 0.001f || m_item == null || m_ownerPlayer == null) return;
        // The cast shares one 16-slot buffer across all weapons, so at most 16 colliders are
        // considered per sweep.
        int n = Physics.SphereCastNonAlloc(from, SweepRadius, d / len, s_hits, len, Targeting.CharMask,
            QueryTriggerInteraction.UseGlobal);
        for (int k = 0; k < n; k++)
        {
            Collider col = s_hits[k].collider;
            if (col == null) continue;
            // Maps each collider to its hit object, so several colliders of one character fall
            // into one entry of m_sweepHits.
            GameObject ho = Projectile.FindHitObject(col);
            Character ch = ho ? ho.GetComponent<Character>() : null;
            // Add both tests and records the object before IsValidTarget runs. A character that
            // fails the target check is therefore recorded too and is not tested again until
            // ClearSweepHits.
            if (ch == null || ch == m_ownerPlayer || !m_sweepHits.Add(ho) ||
                !Targeting.IsValidTarget(m_ownerPlayer, ch)) continue;
            // A zero distance means the sphere overlapped the collider at the start of the cast,
            // where Unity gives no usable point, so the segment start is used instead.
            ReturnHit(ch, col, s_hits[k].distance == 0f ? from : s_hits[k].point, d / len, factor);
        }
    }

    /// <summary>One return hit: built by HitBuilder, passed through the def's ModifyReturnHit,
    /// then applied with the weapon's hit effect and a skill raise.</summary>
    private void ReturnHit(Character ch, Collider col, Vector3 point, Vector3 dir, float factor)
    {
        HitData h = HitBuilder.Thrown(m_ownerPlayer, m_item, col, point, dir, factor);
        // The hook runs before Damage, so any changes it makes to the hit are what gets applied.
        if (m_def?.ModifyReturnHit != null)
            try { m_def.ModifyReturnHit(h, m_item); }
            catch (System.Exception e) { m_def.Failed("ModifyReturnHit", e); }
        ch.Damage(h);
        m_item.m_shared.m_hitEffect.Create(point, Quaternion.identity, null, 1f, -1, ch.GetZDOID());
        // Every return hit raises the item's skill by 1.
        m_ownerPlayer.RaiseSkill(m_item.m_shared.m_skillType, 1f);
    }

    /// <summary>Plans the seek: picks up to the item's quality (1 to 4) targets in sight inside the
    /// capsule from the start point to the hand, nearest first along the path, and splits the
    /// quality count across them as hits. Returns the number of targets.</summary>
    protected int PlanSeek(Vector3 from, Vector3 hand, float range, float factor)
    {
        // All seek state is reset first, so an early return leaves no stale track behind.
        m_seekHits.Clear();
        m_orbiting = false;
        m_seekFactor = factor;
        SeekExtraHits = 0;
        m_seek.Clear();
        Vector3 d = hand - from;
        float len = d.magnitude;
        // Returns 0 when range is not positive, when the start is within half a meter of the hand,
        // or when there is no owner or item.
        if (range <= 0f || len < 0.5f || m_ownerPlayer == null || m_item == null)
            return 0;
        d /= len;
        Targeting.InCapsule(m_ownerPlayer, from, hand, range, s_seekFound, null);
        // Sorts by each target's projection onto the path, so targets are visited in the order the
        // weapon passes them on its way to the hand.
        s_seekFound.Sort((a, b) => Vector3.Dot(a.GetCenterPoint() - from, d)
            .CompareTo(Vector3.Dot(b.GetCenterPoint() - from, d)));
        // The clamped quality is both the maximum number of targets and the total number of hits
        // to share out.
        int qual = Mathf.Clamp(Quality.Of(m_item), 1, 4);
        foreach (Character ch in s_seekFound)
        {
            if (m_seek.Count >= qual) break;
            Vector3 cp = ch.GetCenterPoint();
            // s is the point on the segment nearest the target. Line of sight is tested from
            // there, not from the start.
            Vector3 s = from + d * Mathf.Clamp(Vector3.Dot(cp - from, d), 0f, len);
            if (Physics.Linecast(s, cp, Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore))
                continue;   // out of the weapon's straight sight
            m_seek.Add(ch);
        }
        s_seekFound.Clear();
        int n = m_seek.Count;
        for (int i = 0; i < n; i++)
            m_seekHits.Add(qual / n + (i < qual % n ? 1 : 0));
        // Equals the hits beyond one per target: 4 − 3 = 1 in the first example above. It is 0
        // when no target was found.
        SeekExtraHits = n > 0 ? qual - n : 0;
        // Starts the SeekSeconds chase timer for the first track.
        m_seekSince = Time.time;
        return n;
    }

    private bool m_orbiting;
    private float m_seekFactor;
    private float m_seekSince;
    private float m_orbitAngle;
    private float m_orbitNext;
    private Vector3 m_orbitFrom;
    /// <summary>
    /// m_seek and m_seekHits are parallel lists. Index 0 is the current track and its remaining
    /// hits.
    /// </summary>
    private readonly List<Character> m_seek = new(4);
    private readonly List<int> m_seekHits = new(4);

    // Time a seek track may chase its target before it is dropped.
    private const float SeekSeconds = 0.75f;

    // Orbit speed (rad/s).
    private const float OrbitSpeed = 14f;

    private static readonly RaycastHit[] s_hits = new RaycastHit[16];
    /// <summary>
    /// Filled by InCapsule and emptied again before PlanSeek returns.
    /// </summary>
    private static readonly List<Character> s_seekFound = new();

    // Hits the plan could not place on a target.
    protected int SeekExtraHits { get; private set; }

    /// <summary>The seek aim: the current target's center until it is reached, then an orbit around
    /// it that deals one hit per half-turn while hits remain. False when every track is done.</summary>
    protected bool SeekPoint(Vector3 pos, out Vector3 point)
    {
        // Finished tracks are dropped inside the loop, so one call can skip several dead targets
        // before it returns an aim.
        while (m_seek.Count > 0)
        {
            Character target = m_seek[0];
            bool live = target && !target.IsDead() && Targeting.IsValidTarget(m_ownerPlayer, target);
            if (live && !m_orbiting)
            {
                point = target.GetCenterPoint();
                // Reached means the sweep has already hit the target, or the weapon is within 0.2
                // m of its center (0.04 is 0.2 squared).
                bool reached = m_sweepHits.Contains(target.gameObject) || (point - pos).sqrMagnitude <= 0.04f;
                // Unreached targets are chased for up to SeekSeconds. A reached target with one
                // hit left, or a timed-out chase, falls through and the track is dropped.
                if (!reached && Time.time - m_seekSince <= SeekSeconds) return true;
                if (reached && m_seekHits[0] > 1)
                {
                    // Reaching the target uses up one of its hits, so a target planned for 3 hits
                    // then orbits for 2 half-turns.
                    m_seekHits[0]--;
                    m_orbiting = true;
                    m_orbitAngle = 0f;
                    m_orbitNext = Mathf.PI;
                    m_orbitFrom = pos - point;
                    m_orbitFrom.y = 0f;
                    // The orbit starts on the horizontal line from the target to the weapon. If
                    // the weapon is straight above or below, world forward is used instead.
                    m_orbitFrom = m_orbitFrom.sqrMagnitude > 0.0001f ? m_orbitFrom.normalized : Vector3.forward;
                    m_seekSince = Time.time;
                }
            }
            // The orbit may last 0.4 s per remaining hit plus one; 2 hits left gives 1.2 s. At 14
            // rad/s each half-turn of π takes about 0.22 s, so the limit leaves slack.
            if (live && m_orbiting && Time.time - m_seekSince <= 0.4f * (m_seekHits[0] + 1))
            {
                // The orbit is planar around the target's center.
                Vector3 anchor = target.GetCenterPoint();
                // The orbit radius is the target radius plus 0.6, clamped to 0.9–2.5. A radius of
                // 0.5 gives 1.1, and a radius of 0.1 gives 0.9.
                float radius = Mathf.Clamp(target.GetRadius() + 0.6f, 0.9f, 2.5f);
                m_orbitAngle += OrbitSpeed * Time.deltaTime;
                if (m_orbitAngle >= m_orbitNext)
                {
                    // One hit per half-turn.
                    m_orbitNext += Mathf.PI;
                    m_seekHits[0]--;
                    // The hit direction points from the weapon toward the target's center, with
                    // world forward as the fallback when the two coincide.
                    Vector3 dir = anchor - pos;
                    ReturnHit(target, target.GetCollider(), anchor,
                        dir.sqrMagnitude > 0.0001f ? dir.normalized : Vector3.forward, m_seekFactor);
                }
                if (m_seekHits[0] > 0)
                {
                    // Up crossed with the start direction gives the perpendicular horizontal axis,
                    // so a growing angle traces a horizontal circle.
                    Vector3 side = Vector3.Cross(Vector3.up, m_orbitFrom);
                    point = anchor + (m_orbitFrom * Mathf.Cos(m_orbitAngle) + side * Mathf.Sin(m_orbitAngle)) * radius;
                    return true;
                }
            }

            // track loss, track timeout, target dead, vanished, or out of hits
            m_seek.RemoveAt(0);
            m_seekHits.RemoveAt(0);
            m_orbiting = false;
            m_seekSince = Time.time;
        }
        // When no tracks remain, it returns false with a default point.
        point = default;
        return false;
    }

    /// <summary>Passes a hit vanilla is about to apply to the def's ModifyThrownHit hook.</summary>
    protected void ModifyThrownHit(HitData hit)
    {
        if (m_def?.ModifyThrownHit == null || hit == null) return;
        try { m_def.ModifyThrownHit(hit, m_item); } catch (System.Exception e) { m_def.Failed("ModifyThrownHit", e); }
    }

    /// <summary>Passes a directly hit character to the def's OnThrownHitCharacter hook.</summary>
    protected void ThrownHitCharacter(Character ch)
    {
        if (m_def?.OnThrownHitCharacter == null || !ch) return;
        try { m_def.OnThrownHitCharacter(this, ch); } catch (System.Exception e) { m_def.Failed("OnThrownHitCharacter", e); }
    }

    protected void NetVel(Vector3 v)
    {
        // Writes into Projectile's private velocity field through ThrowAcc. Without a Projectile
        // component it does nothing.
        if (m_proj) ThrowAcc.ProjVel(m_proj) = v;
    }

    protected virtual void OnDestroy()
    {
        // A locally-destroyed weapon must not strand either client's reach illusion.
        Player arms = m_ownerPlayer ? m_ownerPlayer : m_thrower;
        if (arms) ArmReach.Release(arms);
        // Only the owning client informs the controller that the projectile is gone.
        if (m_ownerPlayer) ThrowController.OnProjectileGone(this);
    }
}
