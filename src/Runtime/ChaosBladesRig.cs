using System;
using System.Collections.Generic;
using HarmonyLib;
using OlympianArsenal.Armor;
using UnityEngine;
using UnityEngine.Rendering;

namespace OlympianArsenal.Runtime
{
    /// <summary>The Dual Chaos Blades. Each blade is placed onto its hand every frame. During the
    /// spin animation the blades fly outward around the body. A chain wraps each forearm and sags
    /// down to the hilt. The flame particles run while the weapon is in use and fade out afterwards.</summary>
    public class ChaosBladesRig : MonoBehaviour
    {
        // Grip seat per hand (position offset and euler rotation in hand space).
        public static Vector3 OffsetR = new Vector3(0f, 0f, 0f);
        public static Vector3 OffsetL = new Vector3(-0f, -0f, -0f);
        public static Vector3 EulerR;
        public static Vector3 EulerL;
        public static float  Scale = 1f;        // uniform blade scale
        public static bool   ChainsOn   = true; // the bracer chains; false is bare blades

        // Bracer wrap geometry: the bare-arm radius, plus an extra radius when a chest piece is worn.
        public const float DefaultWrapRadius = 0.07f;  // bare arm
        public const float DefaultWrapArmourExtra = 0.046f;
        public static float WrapRadius  = DefaultWrapRadius;
        public static float WrapArmourExtra = DefaultWrapArmourExtra;
        // Chain anchor used with the chest that carries its own chains.
        private const float BracerChainRadius = 0.07f;
        private const float BracerChainUp     = 0.19f;
        public static float ChainWidth  = 0.045f;
        private const float BladeTip = 0.61f;

        // Cyclone animation.
        public static float SpinReach   = 4.5f;           // reach of the flown-out blades from the body centre
        public static bool  SpinFlyOut  = true;           // the fly-out animation; false = blades stay in the hands
        public static bool  CycloneOn   = true;           // wield the weapon as a cyclone
        public static int   CycloneLevel = 4;             // minimum item quality for the cyclone
        private static readonly AccessTools.FieldRef<VisEquipment, int> RightQuality =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemQuality");
        private static readonly int SpinState = Animator.StringToHash("Base Layer.atgeir_secondary");
        // A fixed half-turn about the blade's local z, applied on top of the hand's seat.
        private static readonly Quaternion GripFlip = Quaternion.Euler(0f, 0f, 180f);

        private static readonly AccessTools.FieldRef<VisEquipment, int> ChestHash =
            AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash");

        // Flames: particle systems under each blade's deferred child, gated by the spin or a
        // recent-use stamp on the player's ZDO.
        public static bool  FlamesGated = true;
        public static float FlamesLinger = 6f;
        private static readonly int HotUntilHash = "OLY_ChaosHotUntil".GetStableHashCode();

        public const string DeferredName = "OLY_deferred_fx";
        private const float FlameFade = 0.5f;
        private ZNetView _nview;
        private ParticleSystem[] _flames;
        private float[] _flameRate;
        private float[] _flameRateDist;
        private bool _flamesOn = true;
        private float _fadeStart = -1f;

        // ---------- Auto-resolve ----------
        private bool Resolve()
        {
            VisEquipment vis = GetComponentInParent<VisEquipment>();
            if (!vis || !vis.m_rightHand || !vis.m_leftHand) return false;
            _vis = vis; _root = vis.transform; _anim = GetComponentInParent<Animator>();
            _handR = vis.m_rightHand; _handL = vis.m_leftHand;
            Transform[] b = vis.m_bodyModel ? vis.m_bodyModel.bones : null;
            if (b != null) foreach (Transform t in b) if (t) switch (t.name)
            {
                case "RightForeArm": _foreR = t; break;
                case "LeftForeArm":  _foreL = t; break;
                case "RightHand":    _wristR = t; break;
                case "LeftHand":     _wristL = t; break;
            }
            _bladeR = transform.Find("blade_R"); _bladeL = transform.Find("blade_L");
            _hiltR = _bladeR ? _bladeR.Find("model/hilt") : null; _hiltL = _bladeL ? _bladeL.Find("model/hilt") : null;
            _equipped = transform.Find("equiped");
            _chainR = transform.Find("chain_R")?.GetComponent<LineRenderer>();
            _chainL = transform.Find("chain_L")?.GetComponent<LineRenderer>();
            Transform l = transform.Find("OLY_quality");
            _look = l ? l.GetComponent<OlyQualityLook>() : null;
            _nview = vis.GetComponent<ZNetView>();
            if (!_nview) _nview = vis.GetComponentInParent<ZNetView>();
            List<ParticleSystem> found = new List<ParticleSystem>();
            CollectFlames(_bladeR, found);
            CollectFlames(_bladeL, found);
            _flames = found.ToArray();
            _flameRate = new float[_flames.Length];
            _flameRateDist = new float[_flames.Length];
            _resolved = true;
            return true;
        }

        private static void CollectFlames(Transform blade, List<ParticleSystem> into)
        {
            if (!blade) return;
            for (int i = 0; i < blade.childCount; i++)
            {
                Transform c = blade.GetChild(i);
                if (c.name == DeferredName) into.AddRange(c.GetComponentsInChildren<ParticleSystem>(true));
            }
        }

        /// <summary>Activates the deferred effect children of a blade.</summary>
        private void SetDeferred(Transform blade)
        {
            if (!blade) return;
            for (int i = 0; i < blade.childCount; i++)
            {
                Transform c = blade.GetChild(i);
                if (c.name == DeferredName) c.gameObject.SetActive(true);
            }
        }

        private void OnEnable() { Application.onBeforeRender += Place; }
        private void OnDisable() { Application.onBeforeRender -= Place; }

        private void Place()
        {
            if (!this || !isActiveAndEnabled) return;
            if (!_resolved && !Resolve()) return;   // a fresh spawn waits for the hand wiring

            Snap(_bladeR, _handR, OffsetR, EulerR);
            Snap(_bladeL, _handL, OffsetL, EulerL);
            float prog = PlumeGrip.Progress(_anim);
            PlumeGrip.Apply(_bladeR, prog);
            PlumeGrip.Apply(_bladeL, prog);
            float spin = SpinTime();                        // normalized; <0 off the spin
            float act = SpinFlyOut && CycloneOn && _vis != null && RightQuality(_vis) >= CycloneLevel
                ? SpinExtension(spin) : 0f;
            if (act > 0.001f) FlyOut(act);
            float graspHead = ChainGrabLook.Apply(_nview, _grab, _bladeR, _root
                ? _root.position + Vector3.up : transform.position, BladeTip * Scale);
            if (_equipped && _bladeR)
                _equipped.SetPositionAndRotation(_bladeR.position, _bladeR.rotation);
            bool want = WantFlames(spin) || prog >= 0f || graspHead > 0f;
            if (!_deferredOn) { _deferredOn = true; SetEmission(want); _flamesOn = want; SetDeferred(_bladeR); SetDeferred(_bladeL); }
            UpdateFlames(want);
            float leashK = Mathf.Lerp(1f, 0.08f, act);      // chain sag shrinks as the blades fly out
            int heatLevel = HeatLevel();                    // the quality look, evaluated once per frame
            float heatK = heatLevel >= 2 ? QualityLooks.K(heatLevel) : 1f;
            DrawChain(_chainR, _foreR, _wristR, _hiltR, Mathf.Lerp(1f, 0.08f, Mathf.Max(act, graspHead)));
            DrawHeat(ref _heatR, _chainR, "R", heatLevel, heatK);
            DrawChain(_chainL, _foreL, _wristL, _hiltL, leashK);
            DrawHeat(ref _heatL, _chainL, "L", heatLevel, heatK);
        }

        // ---------- Quality looks ----------
        private int HeatLevel()
        {
            if (!QualityLooks.Enabled) return 1;
            int q = _look ? _look.ShownQuality : 0;
            if (q <= 0 && _vis) q = RightQuality(_vis);
            return QualityLooks.LookLevel(q);
        }

        /// <summary>Builds the heat lines for a chain on first need and draws them from the chain's
        /// point list.</summary>
        private void DrawHeat(ref LineRenderer[] lines, LineRenderer iron, string side,
            int level, float k)
        {
            try
            {
                if (lines == null)
                {
                    if (level < 2 || !iron || !ChaosChainHeat.Ready) return;
                    lines = new LineRenderer[3];
                    for (int i = 0; i < lines.Length; i++)
                        lines[i] = MakeHeatLine(iron, "OLY_chainheat_" + side + i);
                }
                ChaosChainHeat.Draw(_pts, iron, lines, level, k);
            }
            catch (Exception e)
            {
                ChaosChainHeat.WarnOnce(e.Message);
                if (lines != null) foreach (LineRenderer x in lines) if (x) x.positionCount = 0;
            }
        }

        private LineRenderer MakeHeatLine(LineRenderer iron, string name)
        {
            GameObject go = new GameObject(name) { layer = iron.gameObject.layer };
            go.transform.SetParent(transform, false);
            LineRenderer r = go.AddComponent<LineRenderer>();
            r.useWorldSpace = true;
            r.positionCount = 0;
            r.widthMultiplier = iron.widthMultiplier;
            r.textureMode = iron.textureMode;
            r.textureScale = iron.textureScale;
            r.alignment = iron.alignment;
            r.numCornerVertices = iron.numCornerVertices;
            r.numCapVertices = 0;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;
            r.generateLightingData = false;
            return r;
        }

        /// <summary>The spin state's normalized time in [0,1] while it plays (current or next
        /// state of the base layer), otherwise -1.</summary>
        private float SpinTime()
        {
            if (!_anim) return -1f;
            float m = -1f;
            AnimatorStateInfo cur = _anim.GetCurrentAnimatorStateInfo(0);
            if (cur.fullPathHash == SpinState) m = cur.normalizedTime;
            else if (_anim.IsInTransition(0))
            {
                AnimatorStateInfo nxt = _anim.GetNextAnimatorStateInfo(0);
                if (nxt.fullPathHash == SpinState) m = nxt.normalizedTime;
            }
            return m >= 0f && m <= 1f ? m : -1f;
        }

        /// <summary>Fly-out amount over the spin: rises from 0.16, full from 0.36 to 0.68, back
        /// to zero by 0.88.</summary>
        private static float SpinExtension(float n)
        {
            if (n < 0.16f) return 0f;
            if (n < 0.36f) return Mathf.SmoothStep(0f, 1f, (n - 0.16f) / 0.2f);
            if (n < 0.68f) return 1f;
            if (n < 0.88f) return Mathf.SmoothStep(1f, 0f, (n - 0.68f) / 0.2f);
            return 0f;
        }

        // Stamps the owner's ZDO with the time until which the flames stay lit.
        public static void MarkHot(Player p)
        {
            if (!p || ZNet.instance == null) return;
            ZNetView nv = p.GetComponent<ZNetView>();
            if (!nv || !nv.IsValid() || !nv.IsOwner()) return;
            long ms = (long)((ZNet.instance.GetTimeSeconds() + Mathf.Max(0f, FlamesLinger)) * 1000d);
            nv.GetZDO().Set(HotUntilHash, ms);
        }

        private bool WantFlames(float spin)
        {
            if (!FlamesGated) return true;
            if (spin >= 0f) return true;          // the spin plays
            if (!_nview || !_nview.IsValid() || ZNet.instance == null) return false;
            ZDO z = _nview.GetZDO();
            if (z == null) return false;
            long until = z.GetLong(HotUntilHash, 0L);
            return until > 0L && ZNet.instance.GetTimeSeconds() * 1000d < until;
        }

        private void UpdateFlames(bool want)
        {
            if (_flames == null || _flames.Length == 0) return;
            if (want)
            {
                if (_flamesOn && _fadeStart < 0f) return;      // already on
                if (_fadeStart >= 0f) ScaleRates(1f);          // a fade was running: restore full rates
                _fadeStart = -1f;
                if (!_flamesOn) SetEmission(true);
                _flamesOn = true;
            }
            else
            {
                if (!_flamesOn) return;                        // already off
                if (_fadeStart < 0f) { _fadeStart = Time.time; CaptureRates(); }
                float k = FlameFade > 0f ? (Time.time - _fadeStart) / FlameFade : 1f;
                if (k < 1f) { ScaleRates(1f - k); }
                else { ScaleRates(1f); SetEmission(false); _flamesOn = false; _fadeStart = -1f; }
            }
        }

        private void SetEmission(bool on)
        {
            if (_flames == null) return;
            for (int i = 0; i < _flames.Length; i++)
                if (_flames[i]) { var em = _flames[i].emission; em.enabled = on; }
        }

        private void CaptureRates()
        {
            for (int i = 0; i < _flames.Length; i++)
            {
                ParticleSystem ps = _flames[i];
                if (!ps) continue;
                var em = ps.emission;
                _flameRate[i] = em.rateOverTimeMultiplier;
                _flameRateDist[i] = em.rateOverDistanceMultiplier;
            }
        }

        private void ScaleRates(float k)
        {
            for (int i = 0; i < _flames.Length; i++)
            {
                ParticleSystem ps = _flames[i];
                if (!ps) continue;
                var em = ps.emission;
                em.rateOverTimeMultiplier = _flameRate[i] * k;
                em.rateOverDistanceMultiplier = _flameRateDist[i] * k;
            }
        }

        // ---------------- Cyclone fly-out ----------------
        /// <summary>Moves both blades out to opposite sides of the body centre.</summary>
        private void FlyOut(float k)
        {
            if (!_root || !_bladeR || !_bladeL) return;
            Vector3 centre = _root.position;                // body centre of the circle
            Vector3 o = _bladeR.position - centre;          // horizontal offset of the right blade
            o.y = 0f;
            if (o.sqrMagnitude < 1e-4f) o = _root.right;
            o.Normalize();
            float grip = Mathf.Max(0.6f, SpinReach - BladeTip * Scale);
            Place1(_bladeR, centre, o, grip, k);
            Place1(_bladeL, centre, -o, grip, k);
        }

        /// <summary>Blends one blade toward a point out along the given direction, facing that
        /// direction.</summary>
        private static void Place1(Transform blade, Vector3 centre, Vector3 dir, float grip, float k)
        {
            Vector3 qp = blade.position;
            Vector3 hand = new Vector3(centre.x, qp.y, centre.z) + dir * grip;
            Quaternion fly = Quaternion.LookRotation(dir, Vector3.up);
            blade.SetPositionAndRotation(Vector3.Lerp(qp, hand, k),
                Quaternion.Slerp(blade.rotation, fly, k));
        }

        private static void Snap(Transform blade, Transform hand, Vector3 offset, Vector3 euler)
        {
            if (!blade || !hand) return;
            blade.SetPositionAndRotation(hand.TransformPoint(offset), hand.rotation * GripFlip * Quaternion.Euler(euler));   // parent-agnostic world write
            blade.localScale = Vector3.one * Scale;
        }

        // ---------------- Wrapping chains ----------------
        /// <summary>Wraps the chain around the forearm from near the elbow to the wrist, then sags
        /// it down to the hilt as a quadratic curve.</summary>
        private void DrawChain(LineRenderer line, Transform elbow, Transform wrist, Transform hilt, float sagScale)
        {
            if (!line) return;
            line.widthMultiplier = ChainWidth;
            line.textureScale = new Vector2(0.62f / Mathf.Max(0.01f, ChainWidth), 1f);
            if (!ChainsOn || !elbow || !wrist || !hilt) { line.positionCount = 0; return; }
            _pts.Clear();
            Vector3 e = elbow.position;
            Vector3 w = wrist.position;
            Vector3 axis = w - e;
            float armLen = axis.magnitude;
            if (armLen < 1e-4f) return;
            axis /= armLen;
            Vector3 front = Vector3.ProjectOnPlane(elbow.rotation * Vector3.forward, axis);
            if (front.sqrMagnitude < 1e-4f) front = Vector3.ProjectOnPlane(elbow.rotation * Vector3.right, axis);
            front.Normalize();
            Vector3 side = Vector3.Cross(axis, front);
            int chest = _vis ? ChestHash(_vis) : 0;
            if (chest != 0 && chest == RageArmor.ChestHash && RageArmor.ChestHasChains)
            {
                // The chest carries its own chains: a single anchor up the forearm toward the hilt.
                Vector3 into = Vector3.ProjectOnPlane(hilt.position - w, axis);
                into = into.sqrMagnitude > 1e-6f ? into.normalized : -side;
                _pts.Add(w - axis * armLen * BracerChainUp + into * BracerChainRadius);
            }
            else
            {
                bool armoured = chest != 0;             // any chest piece widens the wrap
                float wrapR = WrapRadius + (armoured ? WrapArmourExtra : 0f);
                for (int i = 0; i <= 26; i++)                 // three turns around the forearm
                {
                    float f = i / 26f;
                    float th = f * 3f * Mathf.PI * 2f;
                    Vector3 mid = Vector3.Lerp(e + axis * armLen * 0.22f, w - axis * armLen * 0.04f, f);
                    float r = wrapR * Mathf.Lerp(1.05f, 0.85f, f);
                    _pts.Add(mid + (front * Mathf.Cos(th) + side * Mathf.Sin(th)) * r);
                }
            }
            Vector3 lp = _pts[_pts.Count - 1];
            Vector3 h = hilt.position;
            Vector3 sag = (lp + h) * 0.5f + Vector3.down * ((0.06f + 0.15f * Vector3.Distance(lp, h)) * sagScale);
            for (int i = 1; i <= 10; i++)
            {
                float f = i / 10f;
                float u = 1f - f;
                _pts.Add(u * u * lp + 2f * u * f * sag + f * f * h);
            }
            line.positionCount = _pts.Count;
            for (int i = 0; i < _pts.Count; i++) line.SetPosition(i, _pts[i]);
        }

        // ------------- Runtime state -------------
        private Animator _anim;
        private Transform _root;            // character root, centre of the fly-out
        private VisEquipment _vis;
        private Transform _bladeR, _bladeL, _hiltR, _hiltL, _handR, _handL,
                          _foreR, _foreL, _wristR, _wristL;
        private LineRenderer _chainR, _chainL;
        // Quality looks: heat lines that ride the chains.
        private LineRenderer[] _heatR, _heatL;
        private readonly List<Vector3> _pts = new List<Vector3>(48);
        private readonly ChainGrabLook.State _grab = new ChainGrabLook.State();
        private OlyQualityLook _look;
        private Transform _equipped;
        private bool _resolved, _deferredOn;
    }
}
