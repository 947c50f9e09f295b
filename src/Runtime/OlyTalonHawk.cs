/*
 * A networked spirit hawk whose flight runs on the machine that called Init, while every peer
 * draws it from two values on its ZDO. On the caster, Update calls Fly each frame. Fly steps a
 * four-state machine (pass, dive, climb, fade) and finally destroys the object through ZNetScene.
 * SetState writes the state to the ZDO, and Strike writes the running hit count there. On every
 * peer, Look reads both values to flap the wings, show the ribbons, spawn one OlyTalonRingPulse
 * ring per new hit and shrink the model while fading.
 */
using System;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    // <summary>The spirit hawk. It flies out along the owner's aim, picks a target, dives at it,
    // pulls up after each strike and fades when its strikes, its time or its targets run out. The
    // caster's machine does the flying; every peer animates it from the state and hit count kept
    // on its ZDO.</summary>
    internal class OlyTalonHawk : MonoBehaviour
    {
        // <summary>Shrunk while the hawk fades.</summary>
        public Transform m_visual;
        /// <summary>
        /// Look turns the two wings about local Z by opposite angles, so they flap as a mirrored
        /// pair.
        /// </summary>
        public Transform m_wingL;
        public Transform m_wingR;
        public Transform m_ribbonL; // shown only while diving
        public Transform m_ribbonR;
        /// <summary>
        /// Pulse clones and activates this at the hawk's position for each newly seen hit; when it
        /// is null, no rings appear.
        /// </summary>
        public GameObject m_ringTemplate;

        /// <summary>
        /// Radius of the sphere cast that DiveStep uses to hit the target; cover checks in Blocked
        /// use a thinner 0.2 m sphere.
        /// </summary>
        private const float Radius = 0.35f;
        /// <summary>
        /// Degrees per second; at dt = 0.02 s the dive heading turns at most 5.4 degrees a frame.
        /// </summary>
        private const float TurnRate = 270f;
        /// <summary>
        /// Seconds spent pulling up before the next target pick.
        /// </summary>
        private const float ClimbTime = 0.35f;
        /// <summary>
        /// Seconds before a fading hawk is destroyed; Look also uses it to shrink the model to
        /// nothing.
        /// </summary>
        private const float FadeTime = 0.3f;
        /// <summary>
        /// Seconds the outward pass may search before giving up.
        /// </summary>
        private const float SeekTime = 1.5f;
        /// <summary>
        /// Seconds a single dive may last before the hawk pulls up without a strike.
        /// </summary>
        private const float DiveTime = 3f;

        /// <summary>
        /// These values go onto the ZDO under TalonHawk.ZdoState, and Look compares against them on
        /// every peer.
        /// </summary>
        private const int STATE_PASS = 0;
        private const int STATE_DIVE = 1;
        private const int STATE_CLIMB = 2;
        private const int STATE_FADE = 3;

        private ZNetView m_nview;
        /// <summary>
        /// True only on the machine that called Init; it is cleared just before the object is
        /// destroyed, so no further Fly step runs.
        /// </summary>
        private bool m_local;
        private Player m_owner;
        private ItemDrop.ItemData m_weapon;
        private Vector3 m_dir; // unit
        private Vector3 m_aim; // unit: where the owner was looking
        /// <summary>
        /// Starts at the spawn point; after the first strike, later picks only consider unmarked
        /// targets within 15 m of it.
        /// </summary>
        private Vector3 m_lastStrike;
        private int m_state;
        private int m_strikes;
        /// <summary>
        /// Per-peer count of hit rings already shown, compared with the ZDO's hit count.
        /// </summary>
        private int m_shownHits;
        private float m_life;
        private float m_stateTime;
        /// <summary>
        /// Countdown to the next target search while passing; it starts at 0, so the first Fly
        /// frame searches at once.
        /// </summary>
        private float m_repick;
        /// <summary>
        /// Drives the wing-flap phase; it runs on every peer, independent of state time.
        /// </summary>
        private float m_look;
        /// <summary>
        /// Per-peer time since this peer first saw the fade state; it drives the model's shrink.
        /// </summary>
        private float m_fade;
        private Character m_target;

        /// <summary>
        /// One buffer shared by every hawk and overwritten by each DiveStep cast; only the first 32
        /// hits of a cast are seen.
        /// </summary>
        private static readonly RaycastHit[] s_hits = new RaycastHit[32];

        private void Awake() { m_nview = GetComponent<ZNetView>(); }

        // <summary>Called on the caster's machine with the direction the owner was looking. This
        // machine does the flying.</summary>
        internal void Init(Player p, ItemDrop.ItemData w, Vector3 aim)
        {
            m_local = true;
            m_owner = p;
            m_weapon = w;
            // The aim becomes both the fixed cast direction used by the first pick and the
            // starting flight direction.
            m_aim = m_dir = aim;
            m_lastStrike = transform.position;
            // Registers this as the local player's live hawk; OnDestroy clears it.
            TalonHawk.LocalAlive = this;
            // Also writes the pass state to the ZDO, so peers start from it.
            SetState(STATE_PASS);
            if (m_nview != null && m_nview.IsValid())
            {
                // Resets the hit count, so no peer shows a ring before the first strike.
                m_nview.GetZDO().Set(TalonHawk.ZdoHits, 0);
            }
        }

        private void OnDestroy()
        {
            // Clears only if the slot still points here, so a hawk registered later is left in
            // place.
            if (ReferenceEquals(TalonHawk.LocalAlive, this))
            {
                TalonHawk.LocalAlive = null;
            }
        }

        private void Update()
        {
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }
            float dt = Time.deltaTime;
            // If ZDO ownership is not here, no flight step runs on this machine, but Look still
            // animates the hawk.
            if (m_local && m_nview.IsOwner())
            {
                // Any failure in the flight step ends the hawk: it logs the message and destroys
                // the object through ZNetScene, so the removal reaches the network.
                try { Fly(dt); }
                catch (Exception e)
                {
                    // The hawk goes; say why.
                    Jotunn.Logger.LogWarning($"Spirit Hawk: flight failed: {e.Message}");
                    m_local = false;
                    ZNetScene.instance.Destroy(gameObject);
                    return;
                }
                // Fly may have destroyed the hawk at the end of its fade; Look is skipped once the
                // object or its view is gone.
                if (this == null || !m_nview.IsValid())
                {
                    return;
                }
            }
            Look(dt);
        }

        // ------------------------------------------------------------------ state & flying

        private void SetState(int s)
        {
            m_state = s;
            m_stateTime = 0f;
            // Pulling up keeps the compass heading at 45 degrees: m_dir (0.6, -0.8, 0) gives flat
            // (0.6, 0, 0), normalized (1, 0, 0), plus up (1, 1, 0), normalized (0.707, 0.707, 0).
            if (s == STATE_CLIMB)
            {
                // Pull up: keep the heading and climb at 45 degrees.
                Vector3 flat = new Vector3(m_dir.x, 0f, m_dir.z);
                if (flat.sqrMagnitude < 1e-4f)
                {
                    flat = transform.forward;
                }
                m_dir = (flat.normalized + Vector3.up).normalized;
            }
            // Stored on the ZDO so every peer's Look follows the state change.
            if (m_nview != null && m_nview.IsValid())
            {
                m_nview.GetZDO().Set(TalonHawk.ZdoState, s);
            }
        }

        /// <summary>
        /// Config speed with a floor of 4 m/s; 24 m/s when no config entry exists.
        /// </summary>
        private static float Speed =>
            SpiritHawk.Speed == null ? 24f : Mathf.Max(4f, SpiritHawk.Speed.Value);

        /// <summary>
        /// Config range with no floor; 40 m when no config entry exists.
        /// </summary>
        private static float Range =>
            SpiritHawk.Range == null ? 40f : SpiritHawk.Range.Value;

        private void Fly(float dt)
        {
            // Total life counts every state, including time spent diving and climbing.
            m_life += dt;
            m_stateTime += dt;
            // Skipped once fading: re-entering fade would reset m_stateTime every frame, and
            // FadeTime would never be reached.
            if (m_state != STATE_FADE)
            {
                // Lifetime defaults to 8 s. A missing or dead owner, or a missing weapon, also
                // starts the fade.
                float max = SpiritHawk.Lifetime != null ? SpiritHawk.Lifetime.Value : 8f;
                if (m_owner == null || m_owner.IsDead() || m_weapon == null || m_life > max)
                {
                    SetState(STATE_FADE);
                }
            }
            switch (m_state)
            {
                case STATE_PASS:
                    // Flying out along the aim, looking for a target every 0.2 s. It gives up after
                    // SeekTime, past Range from the owner, or at cover.
                    m_repick -= dt;
                    if (m_repick <= 0f)
                    {
                        m_repick = 0.2f;
                        // Uses the first-pick rules (the cast's aim cone) only while nothing has
                        // been struck yet.
                        m_target = PickTarget(m_strikes == 0);
                        if (m_target != null)
                        {
                            SetState(STATE_DIVE);
                            // On the frame a target is found, the hawk does not move; the dive
                            // starts on the next frame.
                            break;
                        }
                    }
                    // The owner is non-null here, because a null owner already switched the state
                    // to fade above. The range is measured from the owner: with Range 40, the
                    // limit is 1600 on squared distance.
                    if (m_stateTime > SeekTime ||
                        (transform.position - m_owner.transform.position).sqrMagnitude > Range * Range)
                    {
                        SetState(STATE_FADE);
                        break;
                    }
                    // The cover check looks exactly one frame's step ahead, so cover within that
                    // step ends the pass.
                    if (Blocked(m_dir, Speed * dt))
                    {
                        SetState(STATE_FADE);
                        break;
                    }
                    transform.position += m_dir * (Speed * dt);
                    break;

                case STATE_DIVE:
                    // Steered onto the target at TurnRate, closing in at 1.25 times the speed; after
                    // DiveTime it pulls up.
                    if (!Valid(m_target))
                    {
                        m_target = PickTarget(false);
                        if (m_target == null)
                        {
                            SetState(STATE_FADE);
                            break;
                        }
                    }
                    if (m_stateTime > DiveTime)
                    {
                        SetState(STATE_CLIMB);
                        break;
                    }
                    {
                        Vector3 want = m_target.GetCenterPoint() - transform.position;
                        if (want.sqrMagnitude > 1e-4f)
                        {
                            // The last argument, 0, keeps the length unchanged, and normalized
                            // removes any drift, so m_dir stays a unit vector.
                            m_dir = Vector3.RotateTowards(m_dir, want.normalized,
                                TurnRate * Mathf.Deg2Rad * dt, 0f).normalized;
                        }
                        // At the default 24 m/s, the hawk closes in at 30 m/s.
                        DiveStep(Speed * 1.25f * dt);
                    }
                    break;

                case STATE_CLIMB:
                    // Pulling up after a strike or at cover, then on to the next target or away.
                    if (Blocked(m_dir, Speed * dt))
                    {
                        // Cover ahead while climbing turns the hawk straight up.
                        m_dir = Vector3.up;
                    }
                    transform.position += m_dir * (Speed * dt);
                    if (m_stateTime >= ClimbTime)
                    {
                        // After ClimbTime, the hawk picks again with the later rules; with no
                        // target left, it fades.
                        m_target = PickTarget(false);
                        SetState(m_target != null ? STATE_DIVE : STATE_FADE);
                    }
                    break;

                case STATE_FADE:
                    if (m_stateTime >= FadeTime)
                    {
                        m_local = false;
                        ZNetScene.instance.Destroy(gameObject);
                        return;
                    }
                    // Fading, the hawk drifts at FadeTime times its speed, 7.2 m/s at the default
                    // speed.
                    transform.position += m_dir * (Speed * FadeTime * dt);
                    break;
            }

            // Face the flight direction.
            if (m_dir.sqrMagnitude > 1e-4f)
            {
                // Skipped for a near-zero direction, which LookRotation cannot face.
                transform.rotation = Quaternion.LookRotation(m_dir);
            }
        }

        // <summary>Solid cover right ahead.</summary>
        private bool Blocked(Vector3 dir, float len) =>
            Physics.SphereCast(transform.position, 0.2f, dir, out _, len,
                Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore);

        // <summary>One dive step: a strike if the target is in the way, a pull-up at cover, else
        // the hawk moves on.</summary>
        private void DiveStep(float len)
        {
            Vector3 at = transform.position;
            // Sweeps the hawk's sphere along this step against character layers; only hits whose
            // object carries the current target count, and the nearest of them wins.
            int n = Physics.SphereCastNonAlloc(at, Radius, m_dir, s_hits, len,
                Targeting.CharMask, QueryTriggerInteraction.UseGlobal);
            float best = float.MaxValue;
            int hit = -1;
            for (int i = 0; i < n; ++i)
            {
                Collider c = s_hits[i].collider;
                if (!c)
                {
                    continue;
                }
                // Resolves the hit collider to a game object, whose Character must be the target.
                GameObject g = Projectile.FindHitObject(c);
                if (g == null || g.GetComponent<Character>() != m_target)
                {
                    continue;
                }
                if (s_hits[i].distance < best)
                {
                    best = s_hits[i].distance;
                    hit = i;
                }
            }
            if (hit >= 0)
            {
                RaycastHit rh = s_hits[hit];
                // A distance of 0 means the sphere overlapped the target at the start, where Unity
                // reports no usable point; the target's centre is used, and the hawk stays where
                // it is.
                Vector3 point = rh.distance <= 0f ? m_target.GetCenterPoint() : rh.point;
                transform.position = rh.distance <= 0f ? at : at + m_dir * rh.distance;
                Strike(m_target, rh.collider, point);
                return;
            }
            // Checked only when the target was not hit, so a target in front of a wall is still
            // struck.
            if (Blocked(m_dir, len))
            {
                SetState(STATE_CLIMB); // cover ahead: pull up, not through it
                return;
            }
            transform.position = at + m_dir * len;
        }

        private void Strike(Character ch, Collider col, Vector3 point)
        {
            // Damage factor defaults to 2 and stagger to 3; the push force is doubled on top of
            // whatever HitBuilder set.
            float factor = SpiritHawk.DamageFactor != null ? SpiritHawk.DamageFactor.Value : 2f;
            HitData hit = HitBuilder.Thrown(m_owner, m_weapon, col, point, m_dir, factor);
            hit.m_staggerMultiplier = SpiritHawk.StaggerFactor != null ? SpiritHawk.StaggerFactor.Value : 3f;
            hit.m_pushForce *= 2f;
            ch.Damage(hit);
            // Each strike raises the owner's Bows skill by 1.
            m_owner.RaiseSkill(Skills.SkillType.Bows, 1f);
            ++m_strikes;
            m_lastStrike = point;
            if (m_nview != null && m_nview.IsValid())
            {
                // Peers notice the increase and show a ring.
                m_nview.GetZDO().Set(TalonHawk.ZdoHits, m_strikes);
            }
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value)
            {
                Jotunn.Logger.LogInfo(
                    $"Spirit Hawk: strike {m_strikes} on {((UnityEngine.Object)ch).name} ({hit.GetTotalDamage():0.#})");
            }
            // With the default 3, the first and second strikes lead to a climb and the third to
            // the fade.
            int max = SpiritHawk.Strikes != null ? SpiritHawk.Strikes.Value : 3;
            SetState(m_strikes >= max ? STATE_FADE : STATE_CLIMB);
        }

        private bool Valid(Character ch)
        {
            // Players, tamed, dead and nulls are rejected here, before Targeting's own check.
            return ch != null && !ch.IsDead() && !ch.IsPlayer() && !ch.IsTamed() &&
                Targeting.IsValidTarget(m_owner, ch);
        }

        // <summary>Targets within Range of the owner, in line of sight. Marked ones come first: on
        // the first pick the one nearest the camera's aim, later the nearest. Otherwise the nearest
        // unmarked one: on the first pick within 30 degrees of the cast's aim, later within 15 m of
        // the last strike.</summary>
        private Character PickTarget(bool first)
        {
            // Only characters within Range of the owner, not of the hawk, are considered.
            if (m_owner == null)
            {
                return null;
            }
            Vector3 me = transform.position;
            Vector3 aimPos = m_owner.transform.position;
            Camera cam = Utils.GetMainCamera();
            Vector3 eye = cam != null ? cam.transform.position : me;
            // Without a camera, the cast's stored aim stands in for the camera's forward
            // direction.
            Vector3 aim = cam != null ? cam.transform.forward : m_aim;
            float max = Range;
            Character marked = null;
            Character plain = null;
            float markedBest = float.MaxValue;
            float plainBest = float.MaxValue;
            foreach (Character ch in Character.GetAllCharacters())
            {
                if (!Valid(ch))
                {
                    continue;
                }
                Vector3 pos = ch.GetCenterPoint();
                if ((pos - aimPos).sqrMagnitude > max * max)
                {
                    continue;
                }
                bool isMarked = TalonMark.IsMarked(ch);
                float d;
                if (isMarked)
                {
                    // A marked target's score is an angle in degrees from the camera ray on the
                    // first pick, and squared metres from the hawk later. Scores are only compared
                    // within one kind in one call, so the units never mix.
                    d = first ? Vector3.Angle(aim, pos - eye) : (pos - me).sqrMagnitude;
                }
                else if (first)
                {
                    // Unmarked targets on the first pick must lie within 30 degrees of the cast's
                    // aim, measured from the hawk.
                    if (Vector3.Angle(m_aim, pos - me) > 30f)
                    {
                        continue;
                    }
                    d = (pos - me).sqrMagnitude;
                }
                else
                {
                    if ((pos - m_lastStrike).sqrMagnitude > 15f * 15f)
                    {
                        continue;
                    }
                    d = (pos - me).sqrMagnitude;
                }
                // The line-of-sight cast runs only for a candidate that would improve its kind's
                // best score.
                if (isMarked ? d >= markedBest : d >= plainBest)
                {
                    continue;
                }
                if (Physics.Linecast(me, pos, Targeting.LineOfSightMask, QueryTriggerInteraction.Ignore))
                {
                    continue; // a wall between them
                }
                if (isMarked)
                {
                    markedBest = d;
                    marked = ch;
                }
                else
                {
                    plainBest = d;
                    plain = ch;
                }
            }
            // Any visible marked target beats every plain one. On a later pick, a marked target 20
            // m away (score 400) wins over a plain one 5 m away (score 25).
            return marked != null ? marked : plain;
        }

        // ------------------------------------------------------------------ the look

        private void Look(float dt)
        {
            ZDO zdo = m_nview.GetZDO();
            // State and hits come from the ZDO rather than the fields, so the caster and every
            // peer draw the same thing.
            int state = zdo.GetInt(TalonHawk.ZdoState, STATE_PASS);
            int hits = zdo.GetInt(TalonHawk.ZdoHits, 0);

            m_look += dt;
            bool dive = state == STATE_DIVE;
            // Diving, the wings flap at 4 Hz by up to 35 degrees; otherwise they flap at 0.8 Hz by
            // up to 10 degrees.
            float ang = dive
                ? Mathf.Sin(m_look * 4f * Mathf.PI * 2f) * 35f
                : Mathf.Sin(m_look * 0.8f * Mathf.PI * 2f) * 10f;
            if (m_wingL != null)
            {
                m_wingL.localRotation = Quaternion.Euler(0f, 0f, -ang);
            }
            if (m_wingR != null)
            {
                m_wingR.localRotation = Quaternion.Euler(0f, 0f, ang);
            }
            // The ribbons' active flag is set only when it differs from the dive state.
            if (m_ribbonL != null && m_ribbonL.gameObject.activeSelf != dive)
            {
                m_ribbonL.gameObject.SetActive(dive);
            }
            if (m_ribbonR != null && m_ribbonR.gameObject.activeSelf != dive)
            {
                m_ribbonR.gameObject.SetActive(dive);
            }

            // A ring for each new hit, on every peer, from the hit count on the ZDO.
            if (hits > m_shownHits)
            {
                m_shownHits = hits;
                Pulse();
            }

            // The fade.
            if (state == STATE_FADE && m_visual != null)
            {
                m_fade += dt;
                // The scale falls linearly from 1, reaching 0.5 after 0.15 s, with a floor of 0.01
                // once FadeTime has passed.
                m_visual.localScale = Vector3.one * Mathf.Max(0.01f, 1f - m_fade / FadeTime);
            }
        }

        private void Pulse()
        {
            if (m_ringTemplate == null)
            {
                return;
            }
            // The ring is left at the strike position and is not parented to the hawk.
            GameObject g = Instantiate(m_ringTemplate, transform.position, Quaternion.identity);
            g.name = "OLY_TalonStrikeRing";
            g.SetActive(true);
            g.AddComponent<OlyTalonRingPulse>();
        }
    }

    // <summary>OLY_TalonStrikeRing's behaviour: grows from 0.3 to 1.2 over a quarter second, then
    // goes.</summary>
    internal class OlyTalonRingPulse : MonoBehaviour
    {
        private float m_t;

        /// <summary>
        /// Start sets the initial scale before the first Update, so the ring never appears at the
        /// template's own scale.
        /// </summary>
        private void Start() { transform.localScale = Vector3.one * 0.3f; }

        private void Update()
        {
            m_t += Time.deltaTime;
            // f reaches 1 after 0.25 s; at 0.125 s the scale is lerp(0.3, 1.2, 0.5) = 0.75. The
            // ring is destroyed on the frame it reaches full size.
            float f = Mathf.Clamp01(m_t / 0.25f);
            transform.localScale = Vector3.one * Mathf.Lerp(0.3f, 1.2f, f);
            if (f >= 1f)
            {
                Destroy(gameObject);
            }
        }
    }
}
