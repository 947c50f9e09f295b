/*
 * Runs a thrown axe through its phases. The projectile's hit callback only records things: a water
 * contact, or a character hit that schedules a recall. Each frame on the owner, OwnerUpdate turns
 * the projectile's stop into sticking or sinking, moves the sinking or returning axe, and fires a
 * recall once its time has come. A recall detaches the projectile and visits planned seek points.
 * It then flies a quadratic Bezier curve to the hand, sweeping for damage on every step and ending
 * in a catch. m_prevPos is shared by the seek and curve steps, and each sweep segment starts from
 * it.
 */
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;

namespace OlympianArsenal.Runtime
{
	/// <summary>The thrown Leviathan Axe. It sticks in whatever it hits. A character hit starts
	/// the recall a moment later. After a water contact the next contact makes it sink until it
	/// reaches ground. On recall it follows seek points if any were planned, else it curves
	/// back to the hand.</summary>
	public class LeviathanThrown : ThrownWeapon
	{
		/// <summary>The ThrowRegistry def name.</summary>
		internal const string DefName = "Leviathan";

		/// <summary>
		/// Spins about its local X axis while flying or returning. While stuck it is posed with
		/// BiteRotation and m_biteOffset instead.
		/// </summary>
		public Transform m_spinVisual;
		/// <summary>
		/// 1080 degrees per second is three full turns each second.
		/// </summary>
		public float m_spinDegPerSec = 1080f;
		public Vector3 m_biteOffset = new Vector3(0f, 0f, -0.15f);
		/// <summary>Time at which a recall starts after a character hit; -1 when none is pending.</summary>
		private float m_recallAt = -1f;
		/// <summary>
		/// m_returnStart is where the current curve begins, and m_curveSide is the sideways bend of
		/// its control point. m_prevPos is the position after the last step, where the next sweep
		/// starts.
		/// </summary>
		private Vector3 m_returnStart, m_prevPos, m_curveSide;
		private float m_returnTime, m_returnDuration;
		private bool m_seeking;
		/// <summary>
		/// Total seconds spent seeking; seeking is dropped after 4.
		/// </summary>
		private float m_seekTime;
		/// <summary>True after a water contact: the next stop of the projectile starts the sink.</summary>
		private bool m_hitWater;
		/// <summary>Velocity of the sinking axe.</summary>
		private Vector3 m_sinkVel;
		private static readonly Quaternion BiteRotation = Quaternion.Euler(20f, 0f, 0f);
		/// <summary>
		/// The fall speed grows by 8 per second up to a cap of 6. Horizontal drift loses a share of
		/// 2 per second.
		/// </summary>
		private const float SinkMax = 6f, SinkAccel = 8f, SinkDrag = 2f;
		/// <summary>Child light whose intensity follows the item level.</summary>
		private const string FrostGlowChild = "OLY_FrostGlow";
		private Light m_frostGlow;
		/// <summary>
		/// A value of -1 means the light has not been looked up yet. After the first ShowQuality it
		/// holds the base intensity, or 0 with no light, so the lookup runs only once.
		/// </summary>
		private float m_frostGlowBase = -1f;

		/// <summary>
		/// The settings are lambdas, so each use reads the current config value rather than the
		/// value at creation.
		/// </summary>
		internal static ThrowDef CreateDef() => new ThrowDef
		{
			Name = DefName, IsOurs = Weapons.LeviathanAxe.IsOurs,
			ThrowIsSecondary = true, ThrowAttack = null,
			ThrowButtonOf = () => Controls.LeviathanThrowButton, ThrowKeyOverridesRadial = () => false,
			AutoRecallSeconds = () => Weapons.LeviathanAxe.AutoRecallSeconds.Value,
			AutoRecallDistance = () => Weapons.LeviathanAxe.AutoRecallDistance.Value,
			ThrowCooldown = null,
			ReachForWeapon = () => Weapons.LeviathanAxe.ReachForAxe.Value,
			FlightCap = 6f
		};

		protected override void Awake()
		{
			base.Awake();
			if (m_proj)
			{
				// Paired with the unsubscribe in OnDestroy, so a destroyed axe leaves no handler
				// on its projectile.
				m_proj.m_onHit += OnProjectileHit;
			}
		}

		internal override void OnThrown(Player p, ItemDrop.ItemData item, ThrowDef def, Vector3 vel, HitData hit)
		{
			base.OnThrown(p, item, def, vel, hit);
			// The stay time must outlast the auto recall, so a lying axe is still there to return.
			if (m_proj)
			{
				// With a 20 s auto recall, for example, the axe stays for 50 s.
				m_proj.m_stayTTL = Weapons.LeviathanAxe.AutoRecallSeconds.Value + 30f;
			}
		}

		/// <summary>Projectile hit callback while flying: water marks the next stop as the
		/// start of a sink; a character hit schedules the recall shortly after.</summary>
		private void OnProjectileHit(Collider collider, Vector3 point, bool water)
		{
			// Hits after the flight has ended are ignored, so a stuck, sinking or returning axe
			// never reschedules its recall.
			if (!OwnerPlayer || Phase != ThrowPhase.Flying)
			{
				return;
			}
			if (water)
			{
				// Water does not stop the axe here. The flag waits for the projectile's stop,
				// which OwnerUpdate turns into a sink.
				m_hitWater = true;
				return;
			}
			GameObject hit = collider ? Projectile.FindHitObject(collider) : null;
			Character c = hit ? hit.GetComponent<Character>() : null;
			if (!c)
			{
				return;
			}
			// The hit is handled now, but the recall starts 0.3 s later from OwnerUpdate.
			m_recallAt = Time.time + 0.3f;
			ThrownHitCharacter(c);
		}

		protected override bool ShouldReach(ThrowPhase phase) => phase == ThrowPhase.Returning && Weapons.LeviathanAxe.ReachForAxe.Value;

		protected override void VisualUpdate(ThrowPhase phase, float dt)
		{
			if (m_spinVisual && (phase == ThrowPhase.Flying || phase == ThrowPhase.Returning))
			{
				m_spinVisual.Rotate(m_spinDegPerSec * dt, 0f, 0f, Space.Self);
			}
		}

		protected override void OwnerUpdate(ThrowPhase phase, float dt)
		{
			// A stop is read from the projectile's hit flag while the projectile is still enabled;
			// BeginSink and BeginRecall disable it.
			if (phase == ThrowPhase.Flying && m_proj && m_proj.enabled && ThrowAcc.ProjDidHit(m_proj))
			{
				// After a water contact the stop starts the sink; otherwise the axe sticks.
				if (m_hitWater)
				{
					BeginSink();
				}
				else
				{
					SetPhase(ThrowPhase.Stuck);
				}
			}
			else if (phase == ThrowPhase.Falling)
			{
				UpdateSink(dt);
			}
			else if (phase == ThrowPhase.Returning)
			{
				UpdateReturn(dt);
			}
			// This runs after the phase work, so a recall that is due fires even after the axe has
			// just stuck. Resetting to -1 first makes it fire once.
			if (m_recallAt > 0f && Time.time >= m_recallAt && Phase != ThrowPhase.Returning)
			{
				m_recallAt = -1f;
				BeginRecall();
			}
		}

		protected override void ShowPhase(ThrowPhase phase)
		{
			base.ShowPhase(phase);
			if (!m_spinVisual) return;
			// Stuck tilts 20 degrees about X and shifts back. Other phases reset only the
			// position, and the spin sets the rotation.
			if (phase == ThrowPhase.Stuck) { m_spinVisual.localRotation = BiteRotation; m_spinVisual.localPosition = m_biteOffset; return; }
			m_spinVisual.localPosition = Vector3.zero;
		}

		/// <summary>Takes the axe off the projectile and lets it sink, keeping a little of its
		/// horizontal velocity.</summary>
		private void BeginSink()
		{
			m_hitWater = false;
			// The velocity is read before the projectile is disabled.
			Vector3 v = m_proj ? m_proj.GetVelocity() : Vector3.zero;
			if (m_proj)
			{
				ThrowAcc.ProjAttachParent(m_proj) = null;
				m_proj.enabled = false;
			}
			// For example, v = (10, -5, 0) gives (1, -1.5, 0): 10% of the horizontal speed and a
			// 1.5 downward start.
			m_sinkVel = new Vector3(v.x, 0f, v.z) * 0.1f + Vector3.down * 1.5f;
			SetPhase(ThrowPhase.Falling);
		}

		/// <summary>Sinks with damped horizontal drift and capped accelerating fall; a raycast
		/// along the step sticks the axe where it meets the world.</summary>
		private void UpdateSink(float dt)
		{
			// A zero step would have no direction to cast along.
			if (dt <= 0f) return;
			Vector3 flat = new Vector3(m_sinkVel.x, 0f, m_sinkVel.z) * Mathf.Max(0f, 1f - SinkDrag * dt);
			// For example, with dt = 0.1 and velocity (1, -1.5, 0), flat becomes (0.8, 0, 0) and
			// fall becomes min(6, 2.3) = 2.3.
			float fall = Mathf.Min(SinkMax, -m_sinkVel.y + SinkAccel * dt);
			m_sinkVel = flat + Vector3.down * fall;
			Vector3 p = transform.position;
			Vector3 step = m_sinkVel * dt;
			// The ray reaches 0.2 past the step, so ground within that margin stops the axe.
			if (Physics.Raycast(p, step.normalized, out RaycastHit hit, step.magnitude + 0.2f, DashPath.WorldMask, QueryTriggerInteraction.Ignore))
			{
				transform.position = hit.point;
				transform.rotation = Quaternion.LookRotation(Vector3.down,
					step.sqrMagnitude > 1e-6f ? new Vector3(step.x, 0f, step.z).normalized + Vector3.forward * 0.001f : Vector3.forward);
				NetVel(Vector3.zero);
				SetPhase(ThrowPhase.Stuck);
				return;
			}
			transform.position = p + step;
			// Between contacts the axe turns toward pointing straight down at a rate of 4 per
			// second.
			transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(Vector3.down), 4f * dt);
			NetVel(m_sinkVel);
		}

		/// <summary>Owner only: frees the axe from the projectile, plans seek points and starts
		/// the return.</summary>
		internal override void BeginRecall()
		{
			// Only the valid owner can recall, and a second recall during a return is ignored.
			if (!m_nview || !m_nview.IsValid() || !m_nview.IsOwner() || Phase == ThrowPhase.Returning) return;
			if (m_proj)
			{
				ThrowAcc.ProjAttachParent(m_proj) = null;
				m_proj.enabled = false;
				// The stale hit flag is cleared, so it is not read as a new stop.
				ThrowAcc.ProjDidHit(m_proj) = false;
				NetVel(Vector3.zero);
			}
			m_prevPos = transform.position;
			ClearSweepHits();
			// Seeking happens only if PlanSeek returns at least one point. A missing RecallSeek
			// setting counts as 0.
			m_seeking = PlanSeek(m_prevPos, HandPos(), Weapons.LeviathanAxe.RecallSeek?.Value ?? 0f, Weapons.LeviathanAxe.ReturnDamage.Value) > 0;
			m_seekTime = 0f;
			// This curve is used if there are no seek points. Otherwise UpdateReturn plans a new
			// curve where seeking ends.
			StartCurve(m_prevPos);
			SetPhase(ThrowPhase.Returning);
		}

		private void StartCurve(Vector3 from)
		{
			m_returnStart = from;
			Vector3 hp = HandPos();
			float dist = Vector3.Distance(m_returnStart, hp);
			// The duration is distance over speed, with the speed at least 1, clamped to 0.25 to 2
			// s. For example, 20 m at speed 15 takes 1.33 s, and 2 m takes 0.13 s, which becomes
			// 0.25.
			m_returnDuration = Mathf.Clamp(dist / Mathf.Max(1f, Weapons.LeviathanAxe.ReturnSpeed.Value * SpartanBond.RecallMultiplier(OwnerPlayer)), 0.25f, 2f);
			m_returnTime = 0f;
			Vector3 dir = (hp - m_returnStart).normalized;
			// The cross product with up gives a horizontal perpendicular. Its length is
			// min(dist/4, 4) times ReturnCurve, so a 20 m return bends 4 × ReturnCurve. A vertical
			// return gets no bend.
			m_curveSide = Vector3.Cross(dir, Vector3.up).normalized * Mathf.Min(dist * 0.25f, 4f) * Weapons.LeviathanAxe.ReturnCurve.Value;
		}

		/// <summary>Moves toward the next seek point while there is one and time allows, then
		/// curves back to the hand and is caught there.</summary>
		private void UpdateReturn(float dt)
		{
			if (m_seeking)
			{
				m_seekTime += dt;
				// Seeking stops after 4 s in total, or when SeekPoint reports no further point.
				if (m_seekTime < 4f && SeekPoint(m_prevPos, out Vector3 sp))
				{
					Vector3 next = Vector3.MoveTowards(m_prevPos, sp,
						Mathf.Max(1f, Weapons.LeviathanAxe.ReturnSpeed.Value * SpartanBond.RecallMultiplier(OwnerPlayer)) * dt);
					// The sweep covers exactly the segment being moved along.
					SweepHits(m_prevPos, next, Weapons.LeviathanAxe.ReturnDamage.Value);
					transform.position = next;
					Vector3 dir = next - m_prevPos;
					if (dir.sqrMagnitude > 1e-6f)
					{
						transform.rotation = Quaternion.LookRotation(dir);
					}
					if (dt > 0f) NetVel(dir / dt);
					m_prevPos = next;
					return;
				}
				// A fresh curve from the current spot restarts m_returnTime at 0.
				m_seeking = false;
				StartCurve(m_prevPos);
			}
			m_returnTime += dt;
			float t = Mathf.Clamp01(m_returnTime / m_returnDuration);
			// This is smoothstep: t = 0.25 gives e ≈ 0.156, and t = 0.5 gives 0.5, so the path
			// eases in and out.
			float e = t * t * (3f - 2f * t);
			Vector3 hand = HandPos();
			// The hand is read every frame, so the curve ends at a moving player. The control
			// point is the midpoint, moved by the side bend and lifted 1 up.
			Vector3 ctrl = (m_returnStart + hand) * 0.5f + m_curveSide + Vector3.up;
			Vector3 p = (1f - e) * (1f - e) * m_returnStart + 2f * (1f - e) * e * ctrl + e * e * hand;
			SweepHits(m_prevPos, p, Weapons.LeviathanAxe.ReturnDamage.Value);
			transform.position = p;
			Vector3 d = p - m_prevPos;
			if (d.sqrMagnitude > 1e-6f)
			{
				transform.rotation = Quaternion.LookRotation(d);
			}
			if (dt > 0f) NetVel(d / dt);
			m_prevPos = p;
			// The axe is caught at the curve's end, within 0.3 m of the hand (0.09 is 0.3
			// squared), or after 5 s of curve time.
			if (t >= 1f || (hand - p).sqrMagnitude < 0.09f || m_returnTime > 5f) ThrowController.Catch(this);
		}

		protected override void ShowQuality(int quality)
		{
			base.ShowQuality(quality);
			if (m_frostGlowBase < 0f)
			{
				Transform t = transform.Find(FrostGlowChild);
				m_frostGlow = t ? t.GetComponent<Light>() : null;
				m_frostGlowBase = m_frostGlow ? m_frostGlow.intensity : 0f;
			}
			// The light is scaled from its stored base, so repeated calls don't compound.
			if (m_frostGlow) m_frostGlow.intensity = m_frostGlowBase * QualityLooks.K(quality);
		}

		protected override void OnDestroy()
		{
			if (m_proj)
			{
				m_proj.m_onHit -= OnProjectileHit;
			}
			base.OnDestroy();
		}
	}
}
