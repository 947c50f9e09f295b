using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// Dust and chips for the Nemean: a puff taken from the game's own footstep effects
    /// for the ground it lands on, and the struck surface's own hit effect where the
    /// anchor bites.
    /// </summary>
    static class NemeanDust
    {
        private static MethodInfo s_material; // FootStep.GetGroundMaterial(Character, Vector3)
        private static MethodInfo s_best;     // FindBestStepEffect(GroundMaterial, MotionType)
        private static MethodInfo s_step;     // RPC_Step(long, int, Vector3)
        private const float BiteSmall = 0.5f;
        private static bool s_broken;        // once anything has failed: one warning, then nothing
        private const FootStep.GroundMaterial SnowKinds = FootStep.GroundMaterial.Snow | (FootStep.GroundMaterial)0x3000;

        /// <summary>Looks up FootStep's methods once.</summary>
        private static bool Bind()
        {
            if (s_bound) return s_material != null && s_best != null;
            s_bound = true;
            s_material = AccessTools.Method(typeof(FootStep), "GetGroundMaterial", new[] { typeof(Character), typeof(Vector3) });
            s_best = AccessTools.Method(typeof(FootStep), "FindBestStepEffect", new[] { typeof(FootStep.GroundMaterial), typeof(FootStep.MotionType) });
            s_step = AccessTools.Method(typeof(FootStep), "RPC_Step", new[] { typeof(long), typeof(int), typeof(Vector3) });
            if (s_material == null || s_best == null)
            {
                s_broken = true;
                Jotunn.Logger.LogWarning("Nemean dust: FootStep's methods not found; no dust");
                return false;
            }
            return true;
        }
        private static bool s_bound;

        /// <summary>Which step motion's effect a landing on snowy ground uses.</summary>
        internal static FootStep.MotionType SnowMotion = FootStep.MotionType.Run;

        /// <summary><c>oly_tune nemean snow run|jog|walk|sneak|land</c> - sets the motion for the snow puff; with no argument lists the local player's step effects in the log.</summary>
        internal static string SnowCommand(string[] a)
        {
            if (a.Length != 0 && Enum.TryParse(a[0], true, out FootStep.MotionType m)) SnowMotion = m;
            else if (a.Length == 0 && Player.m_localPlayer)
            {
                var fs = Player.m_localPlayer.GetComponent<FootStep>();
                if (fs)
                    for (int i = 0; i < fs.m_effects.Count; i++)
                    {
                        var e = fs.m_effects[i];
                        var parts = new System.Text.StringBuilder();
                        foreach (var p in e.m_effectPrefabs) if (p) parts.Append(' ').Append(p.name);
                        Jotunn.Logger.LogInfo($"step effect {i} '{e.m_name}': motion {e.m_motionType}, ground {e.m_material}:{parts}");
                    }
            }
            return $"snow puff = the {SnowMotion} step's (oly_tune nemean snow run|jog|walk|sneak|land; no argument = list the step effects in the log)";
        }

        /// <summary>a puff at a point: the game's footstep effect for the given motion on the ground there</summary>
        /// <param name="local">played on this machine only, through the step RPC's own handler; otherwise sent to everybody, and only for the local player</param>
        internal static void Puff(Player p, Vector3 point, FootStep.MotionType motion, FootStep.GroundMaterial material = default, bool local = false)
        {
            if (s_broken || !p || !local && p != Player.m_localPlayer) return;
            try
            {
                var fs = p.GetComponent<FootStep>();
                var nview = p.GetComponent<ZNetView>();
                if (!fs || !nview || !nview.IsValid() || !Bind()) return;
                if (material == 0) material = GroundAt(point);
                if (material == 0) material = (FootStep.GroundMaterial)s_material.Invoke(fs, new object[] { p, point });
                // a landing on snowy ground takes the effect of SnowMotion instead
                if (motion == FootStep.MotionType.Land && (material & SnowKinds) != 0)
                    motion = SnowMotion;
                int hash = (int)s_best.Invoke(fs, new object[] { material, motion });
                if (hash >= 0 && local) s_step?.Invoke(fs, new object[] { 0L, hash, point });
                else if (hash >= 0) nview.InvokeRPC(ZNetView.Everybody, "Step", hash, point);
                Trace($"puff {motion} on {material}: step effect {hash}" + (hash >= 0 && hash < fs.m_effects.Count ? " '" + fs.m_effects[hash].m_name + "'" : ""));
            }
            catch (Exception ex) { s_broken = true; Jotunn.Logger.LogWarning("Nemean dust: footstep effects can't be used (" + ex.Message + "); no dust"); }
        }

        /// <summary>the mark a landed anchor leaves, for the local player: the surface's own hit effect, else a landing puff of the surface's kind, else the landing puff of the ground there</summary>
        internal static void Bite(Player p, Vector3 point, Vector3 normal, Collider surface)
        {
            if (!p || p != Player.m_localPlayer || !surface) return;
            try
            {
            var fx = HitEffectOf(surface, out var kind);
            if (fx != null && fx.HasEffects() && s_bite != "C")
            {
                Trace($"bite on '{surface.name}': its hit effect, take {s_bite}");
                Visuals(fx, point, normal.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(normal) : Quaternion.identity, s_bite == "A" ? BiteSmall : 1f);
                return;
            }
            if (kind != 0)
            {
                Trace($"bite on '{surface.name}': a {kind} landing puff (take C)");
                Puff(p, point, FootStep.MotionType.Land, kind);
                return;
            }
            Heightmap hm = surface.GetComponent<Heightmap>();
            var ground = hm ? hm.GetGroundMaterial(normal, point, 0.6f) : GroundAt(point);
            if (ground == 0) ground = FootStep.GroundMaterial.Default;
            Trace($"bite on '{surface.name}' ({(hm ? "ground" : "no hit effect")}): landing dust");
            Puff(p, point, FootStep.MotionType.Land, ground);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Nemean dust: anchor bite effect failed (" + ex.Message + ")"); }
        }

        /// <summary>plays an effect list's prefabs at a point, silent and unsynced: the sfx_ prefabs are left out, and a scale other than 1 shrinks or grows the rest</summary>
        private static void Visuals(EffectList fx, Vector3 point, Quaternion facing, float scale)
        {
            GameObject holder = null;
            var log = new System.Text.StringBuilder();
            foreach (var e in fx.m_effectPrefabs)
            {
                if (e == null || !e.m_enabled || !e.m_prefab) continue;
                if (e.m_prefab.name.StartsWith("sfx_", StringComparison.OrdinalIgnoreCase)) { log.Append(" -" + e.m_prefab.name); continue; }
                if (!holder) { holder = new GameObject("oly_bite_holder"); holder.SetActive(false); }
                var go = UnityEngine.Object.Instantiate(e.m_prefab, point, facing, holder.transform);
                foreach (var zs in go.GetComponentsInChildren<ZSFX>(true)) UnityEngine.Object.DestroyImmediate(zs);
                foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) UnityEngine.Object.DestroyImmediate(a);
                foreach (var s in go.GetComponentsInChildren<ZSyncTransform>(true)) UnityEngine.Object.DestroyImmediate(s);
                foreach (var v in go.GetComponentsInChildren<ZNetView>(true)) UnityEngine.Object.DestroyImmediate(v);
                // instantiated under an inactive holder so nothing starts before the network parts are gone
                go.transform.SetParent(null, true);
                log.Append(" +" + e.m_prefab.name);
                if (!Mathf.Approximately(scale, 1f))
                {
                    foreach (var ps in go.GetComponentsInChildren<ParticleSystem>(true)) { var m = ps.main; m.scalingMode = ParticleSystemScalingMode.Hierarchy; }
                    go.transform.localScale *= scale;
                }
                // timed where it doesn't destroy itself
                if (!go.GetComponentInChildren<TimedDestruction>(true)) UnityEngine.Object.Destroy(go, 6f);
            }
            if (holder) UnityEngine.Object.Destroy(holder);
            Trace($"bite parts:{log}");
        }

        /// <summary>the bite's style: A - the struck surface's hit effect at half size; B - the same at full size; C - the landing puff only</summary>
        private static string s_bite = "A";

        /// <summary><c>oly_tune nemean bite A|B|C</c></summary>
        internal static string BiteCommand(string[] a)
        {
            if (a.Length != 0)
            {
                string v = a[0].ToUpperInvariant();
                if (v == "A" || v == "B" || v == "C") s_bite = v; else return "oly_tune nemean bite A|B|C";
            }
            return $"anchor bite = {s_bite}  [A chips, half size | B chips, full size | C a wood/stone/ground puff only]";
        }

        /// <summary>logs when attack tracing is on</summary>
        private static void Trace(string what)
        {
            if (Plugin.TraceAttacks != null && Plugin.TraceAttacks.Value) Jotunn.Logger.LogInfo("Nemean dust: " + what);
        }

        /// <summary>the hit effect of the surface along the path from one point to the next, if it has one</summary>
        internal static void BiteSeen(Vector3 from, Vector3 point)
        {
            if (s_bite == "C") return;
            try
            {
                Vector3 d = point - from;
                if (d.sqrMagnitude < 1e-4f) return;
                d.Normalize();
                if (!Physics.Raycast(point - d * 0.6f, d, out RaycastHit hit, 1.2f, DashPath.WorldMask, QueryTriggerInteraction.Ignore))
                    return;
                var fx = HitEffectOf(hit.collider, out _);
                if (fx == null || !fx.HasEffects())
                    return;
                Trace($"bite seen on '{hit.collider.name}': its hit effect, take {s_bite}");
                Visuals(fx, point, Quaternion.LookRotation(hit.normal), s_bite == "A" ? BiteSmall : 1f);
            }
            catch (Exception ex) { Jotunn.Logger.LogWarning("Nemean dust: anchor bite (seen) failed (" + ex.Message + ")"); }
        }

        /// <summary>a surface's own hit effect, and the ground kind it stands for: trees and logs wood, rocks and destructibles stone, building pieces by their material</summary>
        private static EffectList HitEffectOf(Collider surface, out FootStep.GroundMaterial kind)
        {
            EffectList fx = null;
            kind = 0;
            var tree = surface.GetComponentInParent<TreeBase>();
            if (tree) { fx = tree.m_hitEffect; kind = FootStep.GroundMaterial.Wood; }
            var log = fx == null ? surface.GetComponentInParent<TreeLog>() : null;
            if (log) { fx = log.m_hitEffect; kind = FootStep.GroundMaterial.Wood; }
            var rock = fx == null ? surface.GetComponentInParent<MineRock>() : null;
            if (rock) { fx = rock.m_hitEffect; kind = FootStep.GroundMaterial.Stone; }
            var rock5 = fx == null ? surface.GetComponentInParent<MineRock5>() : null;
            if (rock5) { fx = rock5.m_hitEffect; kind = FootStep.GroundMaterial.Stone; }
            var dest = fx == null ? surface.GetComponentInParent<Destructible>() : null;
            if (dest) { fx = dest.m_hitEffect; kind = FootStep.GroundMaterial.Stone; }
            var wnt = fx == null ? surface.GetComponentInParent<WearNTear>() : null;
            if (wnt) { fx = wnt.m_hitEffect; kind = (wnt.m_materialType == WearNTear.MaterialType.Stone || wnt.m_materialType == WearNTear.MaterialType.Marble) ? FootStep.GroundMaterial.Stone : FootStep.GroundMaterial.Wood; }
            return fx;
        }

        /// <summary>the ground material under a point: the terrain's where there is terrain, else a footstep collider's, else a building piece's by its material; none if nothing is found</summary>
        internal static FootStep.GroundMaterial GroundAt(Vector3 point)
        {
            if (Physics.Raycast(point + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1.5f, DashPath.WorldMask, QueryTriggerInteraction.Ignore) && hit.collider)
            {
                var hm = hit.collider.GetComponent<Heightmap>();
                if (hm) return hm.GetGroundMaterial(hit.normal, hit.point, 0.6f);
                var fs = hit.collider.GetComponent<FootStepCollider>();
                if (fs) return fs.m_material;
                var wnt = hit.collider.GetComponentInParent<WearNTear>();
                if (wnt) return wnt.m_materialType == WearNTear.MaterialType.Wood
                    ? FootStep.GroundMaterial.Wood
                    : (wnt.m_materialType == WearNTear.MaterialType.Iron ? FootStep.GroundMaterial.Metal : FootStep.GroundMaterial.Stone);
            }
            return 0;
        }

        /// <summary>the ground point just below the feet, within the given distance</summary>
        internal static bool Ground(Vector3 feet, float below, out Vector3 ground)
        {
            ground = feet;
            if (!Physics.Raycast(feet + Vector3.up * 0.3f, Vector3.down, out RaycastHit hit, 0.3f + below, DashPath.WorldMask))
                return false;
            ground = hit.point;
            return true;
        }
    }

    /// <summary>
    /// Holstering the Nemean drops its heads: each falls where it was, bounces, settles
    /// into a lying pose, rests <see cref="NemeanHolster.Rest"/> seconds and then sinks
    /// away. Drawing again near a fallen head starts the leap from it.
    /// </summary>
    internal static class NemeanHolster
    {
        private const float Window = 0.3f;
        private static readonly Dictionary<int, Note> s_notes = new Dictionary<int, Note>(); // one per VisEquipment instance
        internal sealed class Note { public VisEquipment Vis; public bool Posed; public readonly Vector3[] Pos = new Vector3[2]; public readonly Vector3[] Vel = new Vector3[2]; public readonly Quaternion[] Rot = new Quaternion[2]; public float HeadScale = 1; public float DrawnGone = -1, SheathGone = -1; public readonly NemeanDroppedHead[] Dropped = new NemeanDroppedHead[2]; }

        /// <summary>seconds a fallen head rests before it sinks away</summary>
        internal static float Rest = 5;
        /// <summary>seconds it takes to sink away once the rest is over</summary>
        internal static float Sink = 0.8f;
        internal static float Leap = 0.3f;
        internal static float Arc = 0.25f;
        internal static float Grow = 0.9f;
        internal static float Delay = 0.4f;
        internal static bool On => OlympianArsenal.Weapons.NemeanCestus.HolsterDrop == null || OlympianArsenal.Weapons.NemeanCestus.HolsterDrop.Value;

        internal static Note For(VisEquipment vis)
        {
            if (!vis) return null;
            int id = vis.GetInstanceID();
            if (s_notes.TryGetValue(id, out var n) && n.Vis) return n;
            if (s_notes.Count > 64)
            {
                var stale = new List<int>();
                foreach (var kv in s_notes) if (!kv.Value.Vis) stale.Add(kv.Key);
                foreach (int k in stale) s_notes.Remove(k);
            }
            s_notes[id] = n = new Note { Vis = vis };
            return n;
        }

        /// <summary>true for a short while after DrawnGone was set while posed. The clock is <c>Time.time</c>.</summary>
        internal static bool JustPutAway(Note n) => n != null && n.Posed && n.DrawnGone >= 0 && Time.time - n.DrawnGone < Window;
        /// <summary>true for a short while after SheathGone was set</summary>
        internal static bool JustDrawn(Note n) => n != null && n.SheathGone >= 0 && Time.time - n.SheathGone < Window;

        /// <summary>drops a copy of each head where it was, tossed slightly outwards and up with a random spin</summary>
        internal static void Drop(Note n, Transform headR, Transform headL, Player owner)
        {
            for (int i = 0; i < 2; i++)
            {
                var t = i == 0 ? headR : headL;
                if (!t) continue;
                if (n.Dropped[i]) UnityEngine.Object.Destroy(n.Dropped[i].gameObject);
                var go = UnityEngine.Object.Instantiate(t.gameObject, n.Pos[i], n.Rot[i]);
                go.name = "OLY_nemean_dropped_head";
                go.transform.SetParent(null, true);
                go.transform.localScale = Vector3.one * n.HeadScale;
                go.SetActive(true);
                var host = go.AddComponent<NemeanDroppedHead>();
                host.Owner = owner;
                Vector3 side = owner ? owner.transform.right * (i == 0 ? 0.25f : -0.25f) : Vector3.zero;
                host.Vel = Vector3.ClampMagnitude(n.Vel[i] * 0.5f, 2f) + side + Vector3.up * 0.6f;
                host.Spin = UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(120f, 260f);
                host.Facing = owner ? owner.transform.forward : go.transform.up; // the direction the lying head is turned to
                n.Dropped[i] = host;
            }
        }

        /// <summary>the leap's start for one head: the fallen head's place and rotation when the fist is near it (the head is then removed), else the fist; a fallen head too far off crumbles</summary>
        internal static bool LeapStart(Note n, int side, Vector3 fist, out Vector3 pos, out Quaternion rot)
        {
            var f = n.Dropped[side];
            pos = fist;
            rot = Quaternion.identity;
            if (f && f.CanLeapFrom(fist))
            {
                pos = f.transform.position;
                rot = f.transform.rotation;
                UnityEngine.Object.Destroy(f.gameObject);
                n.Dropped[side] = null;
                return true;
            }
            if (f && f.Crumble()) n.Dropped[side] = null;
            return false;
        }

        /// <summary>a lying head's rotation: its up along the level facing, rolled about that direction by the given angle</summary>
        internal static Quaternion LyingRot(Vector3 facing, float roll)
        {
            Vector3 f = Vector3.ProjectOnPlane(facing, Vector3.up);
            if (f.sqrMagnitude < 1e-4f) f = Vector3.forward;
            f.Normalize();
            return Quaternion.AngleAxis(roll, f) * Quaternion.LookRotation(Vector3.Cross(Vector3.up, f), f);
        }

        /// <summary>the holster's settings, editable while the game runs: <c>oly_tune nemean holster &lt;on|off|delay|rest|sink|leap|arc|grow|grains|grain&gt; [value]</c> - bare just prints them</summary>
        internal static string Command(string[] a)
        {
            if (a.Length >= 2 && float.TryParse(a[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float v))
            {
                switch (a[0])
                {
                case "rest":  Rest = Mathf.Max(0, v); break;
                case "sink":  Sink = Mathf.Max(0.05f, v); break;
                case "leap":  Leap = Mathf.Max(0.05f, v); break;
                case "arc":   Arc = v; break;
                case "delay": Delay = Mathf.Max(0f, v); break;
                case "grow":  Grow = Mathf.Max(0.1f, v); break;
                case "grains": NemeanSand.Count = Mathf.Clamp((int)v, 1, 400); break;
                case "grain": NemeanSand.SizeMax = Mathf.Max(0.005f, v); NemeanSand.SizeMin = NemeanSand.SizeMax * 0.45f; break;
                }
            }
            else if (a.Length >= 1 && (a[0] == "on" || a[0] == "off")) { if (OlympianArsenal.Weapons.NemeanCestus.HolsterDrop != null) OlympianArsenal.Weapons.NemeanCestus.HolsterDrop.Value = a[0] == "on"; }
            return $"nemean holster: {(On ? "on" : "off")} delay={Delay}s rest={Rest}s sink={Sink}s leap={Leap}s arc={Arc}m " +
                   $"grow={Grow}s grains={NemeanSand.Count} grain={NemeanSand.SizeMax}m " +
                   "(oly_tune nemean holster delay/rest/sink/leap/arc/grow/grains/grain [value] or on/off)";
        }
    }

    /// <summary>
    /// A dropped head: falls with one bounce, settles into a lying pose, rests
    /// <see cref="NemeanHolster.Rest"/> seconds, then sinks down into the ground; in water
    /// it sinks at once.
    /// </summary>
    public class NemeanDroppedHead : MonoBehaviour
    {
        private enum State { Fall, Settle, Rest, Sink }
        internal Player Owner; internal Vector3 Vel; internal Vector3 Spin; internal Vector3 Facing;
        private State _state;
        private float _t, _age;
        private float _water = float.MinValue; // the liquid level under the head, looked up once
        private int _bounces;
        private Renderer[] _rends;
        private const float Gravity = 9.81f;
        private const float MaxLife = 12f;
        private Vector3 _settleFrom, _restPos, _sinkFrom;
        private Quaternion _settleRot, _restRot;
        private float _sinkDepth;

        private void Start()
        {
            _rends = GetComponentsInChildren<Renderer>();
            foreach (var r in _rends) r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        }

        /// <summary>whether a leap may start from this head: not sinking and within 4 m of the fist</summary>
        internal bool CanLeapFrom(Vector3 fist) => _state != State.Sink && (transform.position - fist).sqrMagnitude < 16f;

        /// <summary>removes the head with a puff in its place; false when it is already sinking away</summary>
        internal bool Crumble()
        {
            if (_state == State.Sink) return false;
            Vector3 c = Centre(out float b);
            NemeanDust.Puff(Owner, new Vector3(c.x, b, c.z), FootStep.MotionType.Land, local: true);
            Destroy(gameObject);
            return true;
        }

        private void Update()
        {
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            _age += dt;
            if (_age > MaxLife) { Destroy(gameObject); return; }
            switch (_state)
            {
            case State.Fall:
                Fall(dt);
                break;
            case State.Settle:
                _t += dt;
                float e = Mathf.SmoothStep(0, 1, _t / 0.2f);
                transform.SetPositionAndRotation(Vector3.Lerp(_settleFrom, _restPos, e), Quaternion.Slerp(_settleRot, _restRot, e));
                if (_t >= 0.2f) { _state = State.Rest; _t = 0; }
                break;
            case State.Rest:
                _t += dt;
                if (_t >= NemeanHolster.Rest) StartSink();
                break;
            case State.Sink:
                _t += dt;
                float s = Mathf.Clamp01(_t / NemeanHolster.Sink);
                transform.position = _sinkFrom - Vector3.up * (_sinkDepth * s * s); // sinking down, speeding up as it goes
                if (s >= 1) Destroy(gameObject);
                break;
            }
        }

        private void Fall(float dt)
        {
            Vel += Vector3.down * Gravity * dt;
            transform.position += Vel * dt;
            transform.rotation = Quaternion.AngleAxis(Spin.magnitude * dt, Spin.sqrMagnitude > 1e-6f ? Spin.normalized : Vector3.up) * transform.rotation;
            Vector3 c = Centre(out float bottom);
            if (_water == float.MinValue) _water = Floating.GetLiquidLevel(c, 1f, LiquidType.All);
            float ground = Ground(c);
            if (_water > ground && bottom < _water) { _sinkDepth = 1f; _state = State.Sink; _sinkFrom = transform.position; _t = 0; return; } // in liquid: sinks away at once
            if (bottom > ground) return;
            transform.position += Vector3.up * (ground - bottom);
            if (_bounces == 0) NemeanSounds.Play("drop", c, null); // only the first contact sounds
            _bounces++;
            if (_bounces == 1 && Vel.y < -1.2f)
            {
                // one bounce on a hard enough landing
                Vel = new Vector3(Vel.x * 0.4f, -Vel.y * 0.3f, Vel.z * 0.4f);
                Spin *= 0.4f;
                return;
            }
            // the lying pose: its rest position is found by trying the rotation and measuring the bottom
            _restRot = NemeanHolster.LyingRot(Facing, UnityEngine.Random.Range(-20f, 20f));
            Vector3 savedPos = transform.position; Quaternion savedRot = transform.rotation;
            transform.rotation = _restRot;
            c = Centre(out float b);
            _restPos = transform.position + Vector3.up * (ground - b - 0.01f);
            transform.SetPositionAndRotation(savedPos, savedRot);
            _settleFrom = savedPos; _settleRot = savedRot;
            _state = State.Settle; _t = 0;
        }

        private void StartSink()
        {
            Centre(out float bottom);
            Vector3 centre = Centre(out float _);
            // the depth to sink: from the bottom to the highest renderer top, plus a little
            float top = bottom;
            foreach (var r in _rends) if (r) top = Mathf.Max(top, r.bounds.max.y);
            _sinkDepth = top - bottom + 0.05f;
            _sinkFrom = transform.position;
            _state = State.Sink; _t = 0;
            NemeanDust.Puff(Owner, new Vector3(centre.x, bottom, centre.z), FootStep.MotionType.Land, local: true); // a small puff where it goes
        }

        /// <summary>the centre of the renderers' combined bounds, with their bottom; the transform's position where there are none</summary>
        private Vector3 Centre(out float bottom)
        {
            bottom = float.MaxValue;
            Bounds b = new Bounds(); bool any = false;
            if (_rends != null)
                foreach (var r in _rends) if (r)
                {
                    if (!any) { b = r.bounds; any = true; }
                    else b.Encapsulate(r.bounds);
                }
            if (!any) { bottom = transform.position.y; return transform.position; }
            bottom = b.min.y;
            return b.center;
        }

        private static float Ground(Vector3 at)
        {
            if (Physics.Raycast(at + Vector3.up * 0.5f, Vector3.down, out RaycastHit h, 60f, DashPath.WorldMask, QueryTriggerInteraction.Ignore)) return h.point.y;
            return float.MinValue; // nothing under it: it falls away
        }

    }
}
