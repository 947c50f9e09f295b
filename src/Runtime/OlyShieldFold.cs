using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Guardian Shield's folding model. Lives on the local shield copies:
    ///
    ///   m_open   = the open shield
    ///   m_folded = the shield closed to a thin slab
    ///   m_skin   = the in-between model, skinned onto the folding bones
    ///
    /// Per frame, the right one is SHOWN and, mid-fold only, posed bone by bone.
    /// Anything that cannot be posed (no mesh, bone count off, a bone not found) leaves only
    /// the open model.
    /// </summary>
    public class OlyShieldFold : MonoBehaviour
    {
        // ---- wired by the model build ----
        public bool m_back;                  // this copy sits on the back
        public Renderer m_open;              // the open shield
        public Renderer m_folded;            // the closed shield
        public SkinnedMeshRenderer m_skin;   // the in-between model, skinned onto the bones
        public Transform[] m_bones;          // the folding skeleton, bind order
        public int m_bronzeSlot = -1;        // Bronze material slot (the flash; -1 = none, skip it)

        /// <summary>
        /// DEBUG (`oly_tune shield fold <0..1|auto>`): NaN = the fold follows blocking; a value pins
        /// your own hand shield to that point of the cycle (0 = open, 1 = folded).
        /// Never saved, never synced.
        /// </summary>
        public static float ForcedT = float.NaN;

        // The flash peaks per quality level.
        static readonly float[] Peak = { 0f, 0.6f, 1.2f, 1.8f, 2.4f };

        const float Rise = 0.06f;            // seconds up to the peak
        const float Fade = 0.35f;            // seconds back down

        const int ShowNone = -1, ShowOpen = 0, ShowMoving = 1, ShowFolded = 2;

        const int ParentWaits = 3;           // frames to wait for a parent before settling for Display

        enum Mode { Unresolved, Hand, Back, Display }
        Mode _mode = Mode.Unresolved;
        int _waits;                 // unparented frames waited so far (ParentWaits)
        int _frame = -1, _shown = -1;
        float _t;                   // 0 = open .. 1 = folded
        bool _animate;              // skin + bones resolved
        bool _settled;              // Back/Display: already posed once, the frame job has nothing left
        float _posedT = -1f;        // the t the skeleton is currently posed at
        bool _failed;
        bool _onArm;                // the back copy moved onto the left hand
        Character _ch;
        ZNetView _nv;
        OlyQualityLook _look;       // the shown quality for the flash

        static readonly List<OlyShieldFold> s_all = new List<OlyShieldFold>();
        static readonly List<Material> s_mats = new List<Material>();
        static MaterialPropertyBlock s_block, s_empty;
        static int s_emissionMap, s_emissionColor;
        static bool s_ids, s_warned;

        // ---- rune flash: driven by the SE_OLY_GuardianParry stamp on the wielder's ZDO ----
        long _seenStamp;
        bool _flashing;
        float _flashTime, _flashPeak;
        Texture2D _flashMap;
        Color _flashBase;

        // ---- forearm fit: the arm gap grows when a chest armour is worn ----
        static AccessTools.FieldRef<VisEquipment, int> s_chestHash;
        static bool s_chestBound;
        static bool s_gapWarned;
        VisEquipment _vis;

        void Awake() { s_all.Add(this); }
        void OnDestroy() { s_all.Remove(this); }

        void OnEnable()
        {
            if (_failed || Headless())
            {
                _failed = true;
                enabled = false;
                return;
            }
            _mode = Mode.Unresolved;
            _waits = 0;
            _frame = -1;
            _shown = ShowNone;
            _posedT = -1f;
            _settled = false;
            _onArm = false;
            Application.onBeforeRender += Tick;
        }

        void OnDisable()
        {
            Application.onBeforeRender -= Tick;
            ClearFlash();
        }

        static bool Headless()
            => SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null
               || (ZNet.instance != null && ZNet.instance.IsDedicated());

        /// <summary>
        /// The setting's onChanged: re-enables every settled copy so it poses again.
        /// </summary>
        internal static void WakeAll()
        {
            try
            {
                for (int i = s_all.Count - 1; i >= 0; i--)
                {
                    OlyShieldFold f = s_all[i];
                    if (!f)
                    {
                        s_all.RemoveAt(i);
                        continue;
                    }
                    if (f._settled && !f._failed && !f.enabled)
                        f.enabled = true;
                }
            }
            catch (System.Exception e)
            {
                Warn(e);
            }
        }

        // =============================================================
        // Per frame
        // =============================================================
        void Tick()
        {
            if (!this || !isActiveAndEnabled)
                return;
            int frame = Time.frameCount;
            if (frame == _frame)
                return;                              // once per frame
            _frame = frame;
            try
            {
                if (_mode == Mode.Unresolved && !Resolve())
                    return;                          // ParentWaits: try the next frame
                bool fold = GuardianShield.FoldingShield == null || GuardianShield.FoldingShield.Value;
                if (_onArm)
                {
                    // Forearm copy: folded while folding is on, else open.
                    Show(fold ? 1f : 0f);
                    ArmGap();
                    return;
                }
                if (_mode != Mode.Hand)              // Back / Display: posed once, frozen after
                {
                    _t = _mode == Mode.Back && fold ? 1f : 0f;
                    Show(_t);
                    _settled = true;
                    enabled = false;                 // the frozen skeleton needs no frame writes
                    return;
                }
                // Blocking opens the shield; otherwise it folds.
                float target = !fold ? 0f
                       : _ch != null && _nv != null && _nv.IsValid() && _ch.IsBlocking() ? 0f : 1f;
                if (fold && !float.IsNaN(ForcedT) && _ch == Player.m_localPlayer)
                    _t = Mathf.Clamp01(ForcedT);     // the debug pin, never for someone else's shield
                else if (!_animate)
                    _t = target;
                else if (target < _t)                // opening
                    _t = Mathf.Max(target, _t - Time.deltaTime / ShieldModel.OpenSeconds);
                else if (target > _t)                // folding
                    _t = Mathf.Min(target, _t + Time.deltaTime / ShieldModel.FoldSeconds);
                Show(_t);
                Flash();
                ArmGap();
            }
            catch (System.Exception e)
            {
                Fail(e);
            }
        }

        // =============================================================
        // The back copy rides the forearm
        // =============================================================

        // Moves a copy sitting on the back shield joint onto the left hand, with the model
        // under its wrapper placed by the hand offset and the model sliders.
        bool ToForearm()
        {
            if (GuardianShield.StayOnForearm != null && !GuardianShield.StayOnForearm.Value)
                return false;                    // "Let the game decide"
            Transform parent = transform.parent;
            VisEquipment vis = parent ? GetComponentInParent<VisEquipment>() : null;
            if (vis == null
                || vis.m_leftHand == null
                || vis.m_backShield == null
                || parent != vis.m_backShield)
                return false;
            Transform wrap = transform.Find("OLY_back");
            Transform mesh = wrap != null ? wrap.Find("OLY_back_model") : null;
            if (mesh == null)
                return false;
            transform.SetParent(vis.m_leftHand, true);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            wrap.localPosition = Vector3.zero;
            wrap.localRotation = Quaternion.identity;
            wrap.localScale = Vector3.one;
            // The two sliders only move the model under the wrapper.
            Vector3 offset = GuardianShield.ModelOffset != null
                    ? GuardianShield.ModelOffset.Value : Vector3.zero,
                  euler = GuardianShield.ModelEuler != null
                    ? GuardianShield.ModelEuler.Value : Vector3.zero;
            mesh.localPosition = GuardianShield.HandOffset + offset;
            mesh.localRotation = GuardianShield.HandRotation(euler);
            _vis = vis;
            return true;
        }

        // Keeps the copy off the forearm by the arm gap, plus ArmGapArmour while a chest
        // armour is worn.
        void ArmGap()
        {
            try
            {
                if (!s_chestBound)
                {
                    s_chestBound = true;
                    try
                    {
                        s_chestHash = AccessTools.FieldRefAccess<VisEquipment, int>(
                            "m_currentChestItemHash");
                    }
                    catch (System.Exception e)
                    {
                        Jotunn.Logger.LogWarning(
                            "Guardian Shield: no chest armour check for the arm gap: " + e.Message);
                    }
                }
                float gap = GuardianShield.ArmGap != null ? GuardianShield.ArmGap.Value : -0.008f;
                if (_vis != null
                    && s_chestHash != null
                    && s_chestHash(_vis) != 0)
                    gap += GuardianShield.ArmGapArmour != null
                        ? GuardianShield.ArmGapArmour.Value : 0.016f;
                Vector3 gv = GuardianShield.HandRotation(Vector3.zero)
                                 * new Vector3(0f, 0f, -gap);
                Transform pp = transform.parent;
                float ls = pp ? pp.lossyScale.x : 1f;
                if (Mathf.Abs(ls) > 1e-6f)
                    gv = gv / ls;                         // undo the wrist scale
                if ((transform.localPosition - gv).sqrMagnitude > 1e-12f)
                    transform.localPosition = gv;
            }
            catch (System.Exception e)
            {
                if (s_gapWarned)
                    return;
                s_gapWarned = true;
                Jotunn.Logger.LogWarning(
                    "Guardian Shield: arm gap failed (the shield keeps its built-in fit): "
                    + e.Message);
            }
        }

        // =============================================================
        // Resolution (once per OnEnable, after the build has wired the references)
        // =============================================================
        bool Resolve()
        {
            _ch = null;
            _nv = null;
            _vis = null;
            if (m_back)
            {
                _mode = Mode.Back;
                _onArm = ToForearm();               // onto the forearm when allowed
            }
            else if (!transform.parent)
            {
                // The parent may be assigned right after the build: wait a few frames
                // before settling for a display copy.
                if (++_waits <= ParentWaits)
                    return false;
                _mode = Mode.Display;
            }
            else
            {
                Character ch = GetComponentInParent<Character>();
                VisEquipment vis = ch != null ? ch.GetComponent<VisEquipment>() : null;
                ZNetView nv = ch != null ? ch.GetComponent<ZNetView>() : null;
                if (ch != null && vis != null && vis.m_leftHand != null
                    && transform.parent == vis.m_leftHand && nv != null && nv.IsValid())
                {
                    _mode = Mode.Hand;
                    _ch = ch;
                    _nv = nv;
                    _vis = vis;
                }
                else
                    _mode = Mode.Display;            // anything else: plain shield
            }
            if (m_open == null || m_folded == null)
            {
                _failed = true;
                if (m_open != null) m_open.enabled = true;   // the fallback is the open model
                if (m_folded != null) m_folded.enabled = false;
                if (m_skin != null) m_skin.enabled = false;
                enabled = false;
                return false;
            }
            FoldGroup[] bones = ShieldModel.Bones;
            _animate = m_skin != null && m_bones != null && bones != null
                       && ShieldModel.Spec != null && m_bones.Length == bones.Length;
            if (_animate)
                for (int i = 0; i < m_bones.Length; i++)
                {
                    if (m_bones[i] == null)
                    {
                        _animate = false;            // a missing bone: no in-between model
                        break;
                    }
                }
            _look = GetComponentInChildren<OlyQualityLook>(true);
            if (_mode == Mode.Hand)
            {
                bool fold = GuardianShield.FoldingShield == null || GuardianShield.FoldingShield.Value;
                _t = !fold || (_nv.IsValid() && _ch.IsBlocking()) ? 0f : 1f;
                ZDO z = _nv.GetZDO();
                _seenStamp = z != null ? z.GetLong(SE_OLY_GuardianParry.ParryHash, 0L) : 0L;
            }
            return true;
        }

        // =============================================================
        // What it shows, and the skin's pose
        // =============================================================
        void Show(float t)
        {
            int want = t <= 0f ? ShowOpen
                     : t >= 1f ? ShowFolded
                     : _animate ? ShowMoving
                     : t < 0.5f ? ShowOpen : ShowFolded;     // no skin: the nearer finished model
            if (want == ShowMoving && t != _posedT)
                Pose(t);
            if (want == _shown)
                return;
            if (m_open != null) m_open.enabled = want == ShowOpen;
            if (m_folded != null) m_folded.enabled = want == ShowFolded;
            if (m_skin != null) m_skin.enabled = want == ShowMoving;
            _shown = want;
        }

        void Pose(float t)
        {
            FoldSpec spec = ShieldModel.Spec;
            FoldGroup[] bones = ShieldModel.Bones;
            for (int i = 0; i < m_bones.Length; i++)
            {
                FoldObj.Evaluate(spec, bones[i], t, out Vector3 p, out Quaternion r, out float sc);
                Transform b = m_bones[i];
                b.SetLocalPositionAndRotation(p, r);
                b.localScale = new Vector3(sc, sc, sc);
            }
            _posedT = t;
        }

        // =============================================================
        // The rune flash
        // =============================================================
        void Flash()
        {
            if (_nv != null && _nv.IsValid())
            {
                ZDO z = _nv.GetZDO();
                long stamp = z != null ? z.GetLong(SE_OLY_GuardianParry.ParryHash, 0L) : 0L;
                if (stamp != _seenStamp)
                {
                    _seenStamp = stamp;              // never replay the last one on enable
                    ZNet zn = ZNet.instance;
                    if (stamp > 0 && zn != null
                        && GuardianShield.ParryFlash != null && GuardianShield.ParryFlash.Value
                        && zn.GetTimeSeconds() * 1000.0 - stamp < 1000.0)   // fresh stamps only
                        StartFlash();
                }
            }
            if (!_flashing)
                return;
            _flashTime += Time.deltaTime;
            if (_flashTime >= Rise + Fade)
            {
                ClearFlash();
                return;
            }
            float env = _flashTime < Rise ? _flashTime / Rise : 1f - (_flashTime - Rise) / Fade;
            ApplyFlash(Mathf.Clamp01(env));
        }

        void StartFlash()
        {
            if (m_bronzeSlot < 0 || m_open == null)
                return;
            // The glow shown now, and the base emission under it.
            int k = Quality.Clamp(_look != null ? _look.ShownQuality : 1);
            Texture2D map = GuardianShield.GlowMap(Mathf.Max(2, k));
            if (map == null)
                return;
            Ids();
            m_open.GetSharedMaterials(s_mats);
            bool has = m_bronzeSlot < s_mats.Count;
            Material bronze = has ? s_mats[m_bronzeSlot] : null;
            _flashBase = bronze != null && bronze.HasProperty(s_emissionColor)
                ? bronze.GetColor(s_emissionColor) : Color.black;
            s_mats.Clear();                          // never leave a shared-material list behind
            if (!has)
                return;
            _flashMap = map;
            _flashPeak = Peak[k];
            _flashTime = 0f;
            _flashing = true;
            ApplyFlash(0f);
        }

        void ApplyFlash(float envelope)
        {
            float peak = _flashPeak * envelope;
            Color g = GuardianShield.GlowColour;
            var c = new Color(_flashBase.r + g.r * peak,
                              _flashBase.g + g.g * peak,
                              _flashBase.b + g.b * peak, 1f);
            SetFlash(m_open, c);
            SetFlash(m_folded, c);
            SetFlash(m_skin, c);
        }

        void SetFlash(Renderer r, Color c)
        {
            if (r == null)
                return;
            s_block.Clear();
            r.GetPropertyBlock(s_block);
            s_block.SetTexture(s_emissionMap, _flashMap);
            s_block.SetColor(s_emissionColor, c);
            r.SetPropertyBlock(s_block, m_bronzeSlot);
        }

        void ClearFlash()
        {
            if (!_flashing)
                return;
            _flashing = false;
            _flashMap = null;
            if (s_empty == null || m_bronzeSlot < 0)
                return;
            try
            {
                if (m_open != null) m_open.SetPropertyBlock(s_empty, m_bronzeSlot);
                if (m_folded != null) m_folded.SetPropertyBlock(s_empty, m_bronzeSlot);
                if (m_skin != null) m_skin.SetPropertyBlock(s_empty, m_bronzeSlot);
            }
            catch (System.Exception e)
            {
                Warn(e);
            }
        }

        static void Ids()
        {
            if (s_ids)
                return;
            s_ids = true;
            s_emissionMap = Shader.PropertyToID("_EmissionMap");
            s_emissionColor = Shader.PropertyToID("_EmissionColor");
            s_block = new MaterialPropertyBlock();
            s_empty = new MaterialPropertyBlock();
        }

        void Fail(System.Exception e)
        {
            _failed = true;
            Warn(e);
            try
            {
                ClearFlash();
                if (m_open != null) m_open.enabled = true;       // the fallback is the open model
                if (m_folded != null) m_folded.enabled = false;
                if (m_skin != null) m_skin.enabled = false;
            }
            catch { }
            enabled = false;
        }

        static void Warn(System.Exception e)
        {
            if (s_warned)
                return;
            s_warned = true;
            Jotunn.Logger.LogWarning(
                $"Guardian Shield fold: a shield copy stopped folding and shows open (it blocks the same): {e}");
        }

        internal static string Tune(string arg)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            if (!string.IsNullOrEmpty(arg))
            {
                if (string.Equals(arg, "auto", System.StringComparison.OrdinalIgnoreCase))
                    ForcedT = float.NaN;
                else if (float.TryParse(arg, NumberStyles.Float, inv, out float v))
                    ForcedT = Mathf.Clamp01(v);
                else
                    return "oly_tune shield fold <0..1|auto>   (0 = open, 1 = folded, auto = follows blocking)";
            }
            string state = float.IsNaN(ForcedT)
                ? "auto (follows blocking)"
                : ForcedT.ToString("0.##", inv) + " (0 = open, 1 = folded)";
            string note = !ShieldModel.HasFold ? "; the folding model is not in use (see the log)"
                : GuardianShield.FoldingShield != null && !GuardianShield.FoldingShield.Value
                    ? "; \"Folding shield\" is off, so it shows open" : "";
            return "shield fold: " + state + note + ". Your own shield in your hand only; not saved.";
        }

        internal static void Preview(Player p, Terminal context)
        {
            if (p == null)
                return;
            if (!GuardianShield.IsOurs(p.LeftItem))
            {
                context?.AddString("oly_fx guardparry: hold the Guardian Shield in your left hand first (drawn, not on your back)");
                return;
            }
            if (!ShieldModel.HasFold)
            {
                context?.AddString("oly_fx guardparry: the folding model is not in use (see the log), so there are no runes to flash");
                return;
            }
            SE_OLY_GuardianParry.Stamp(p);
            bool flash = GuardianShield.ParryFlash == null || GuardianShield.ParryFlash.Value;
            context?.AddString(flash
                ? "oly_fx guardparry: the runes flash as on a parry (every player sees it; not a real parry, so no Shield bash)"
                : "oly_fx guardparry: stamp sent; \"Guardian Shield / Parry flash\" is off, so only other players see the flash");
        }
    }
}
