/*
 * Animates a spear model's visuals on each client. When the piece appears in a player's right
 * hand, it grows out of the ring over a configurable time. When it appears in the back slot, it is
 * moved onto the right hand, folds back into the ring if that hand's spear was destroyed moments
 * earlier, and then stays hidden while a band is kept on the wrist or finger. Each instance works
 * out its role from its parent during its first render ticks, then drives its pose from
 * Application.onBeforeRender until its animation ends. Static timestamp tables keyed by
 * VisEquipment link the destroyed hand piece to the new back piece, and the back piece to a quick
 * redraw. Any exception stops the instance for good, leaving the spear whole or hidden.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime
{
    /// <summary>
    /// The Draupnir spear's fold. In the right hand the spear unfolds out of the ring; when put
    /// away it folds back into it, and a band is placed on the wrist (or finger) while stowed.
    /// Only the visuals change; each client drives its own.
    /// </summary>
    public class OlyDraupnirForm : MonoBehaviour
    {
        /// <summary>
        /// Length of the put-away fold; in PutAway the pose runs from whole to empty over this many
        /// seconds.
        /// </summary>
        private const float FoldSeconds = 0.30f;
        /// <summary>
        /// Length of the re-form after a throw, which Begin runs as not interruptible.
        /// </summary>
        private const float ReformSeconds = 0.25f;
        /// <summary>
        /// The hand piece's destruction and the back piece's resolve must fall within this many
        /// seconds for the fold to play; a gap of 0.2 s folds, while a gap of 0.4 s just hides the
        /// spear.
        /// </summary>
        private const float StampWindow = 0.30f;

        /// <summary>Short form length used when the spear is drawn right after being put away.</summary>
        private const float QuickSeconds = 0.15f;

        /// <summary>Sheathed this recently counts as a quick redraw.</summary>
        private const float QuickWindow = 3f;

        /// <summary>Fraction of the form at which the shaft is fully extended.</summary>
        private const float ShaftEnd = 0.714f;

        /// <summary>Fraction of the form at which the head starts to grow.</summary>
        private const float HeadStart = 0.571f;

        /// <summary>Length of the glow relative to the form.</summary>
        private const float ShimmerEnd = 1.29f;

        /// <summary>Frames to wait for the weapon's parent before treating it as a display piece.</summary>
        private const int ParentWaits = 3;

        /// <summary>
        /// Every live instance, added in Awake and removed in OnDestroy; OnThrown scans it to find
        /// the thrower's hand piece.
        /// </summary>
        private static readonly List<OlyDraupnirForm> s_all = new List<OlyDraupnirForm>();

        /// <summary>Hands whose spear was just destroyed, with the time it happened.</summary>
        private static readonly Dictionary<VisEquipment, float> s_handGone = new Dictionary<VisEquipment, float>();

        /// <summary>Equipment whose spear was just put away, with the time it happened.</summary>
        private static readonly Dictionary<VisEquipment, float> s_putAway = new Dictionary<VisEquipment, float>();

        /// <summary>
        /// Unresolved until Resolve succeeds; after that the role stays fixed for the life of the
        /// instance.
        /// </summary>
        private enum Mode { Unresolved, Hand, PutAway, Display }

        // ---- set by DraupnirModel ---------------------------------------------------

        public bool m_back;
        /// <summary>
        /// Resolve stops the instance for good if pivot, head, upper, lower or hinge is missing;
        /// renderers may be null, and every use checks them.
        /// </summary>
        public Transform m_pivot;
        public Transform m_head, m_upper, m_lower, m_hinge, m_bandT;
        public Renderer m_ring, m_headR, m_upperR, m_tailR, m_lowerR, m_band;

        /// <summary>
        /// When no ring renderer is passed, the renderer on the pivot itself is used; the band
        /// transform is taken from the band renderer when there is one.
        /// </summary>
        internal void Set(Transform pivot, DraupnirModel.PartSet parts, Renderer band, Renderer ring = null)
        {
            m_pivot = pivot;
            m_ring = ring != null ? ring : pivot.GetComponent<Renderer>();
            m_head = parts.Head.transform;
            m_upper = parts.Upper.transform;
            m_lower = parts.Lower.transform;
            m_hinge = parts.Hinge;
            m_headR = parts.Head;
            m_upperR = parts.Upper;
            m_tailR = parts.Tail;
            m_lowerR = parts.Lower;
            m_band = band;
            m_bandT = band != null ? band.transform : null;
        }

        // ---- lifecycle --------------------------------------------------------------

        private void Awake() { s_all.Add(this); }

        private void OnDestroy()
        {
            s_all.Remove(this);
            // Only a hand piece leaves a stamp; the back piece that appears next for the same
            // VisEquipment reads it in Resolve to decide whether to fold.
            if (_mode == Mode.Hand && _vis)
            {
                // The table is emptied once it passes 64 entries, so stamps for characters that
                // never resolve a back piece do not pile up.
                if (s_handGone.Count > 64) s_handGone.Clear();
                s_handGone[_vis] = Time.time;
            }
        }

        private void OnEnable()
        {
            // A failed instance never hooks the render event again, and a headless client marks
            // itself failed so later enables return at once.
            if (_failed || Headless())
            {
                _failed = true;
                enabled = false;
                return;
            }
            // -1, not 0: 0 is the first frame's own value, which would skip Tick on the
            // first render.
            _frame = -1;
            // The tick is hooked only while enabled and OnDisable unhooks it, so setting enabled
            // to false inside Tick is how an instance stops animating.
            Application.onBeforeRender += Tick;
        }

        private void OnDisable()
        {
            Application.onBeforeRender -= Tick;
            // Clears the glow so a disabled instance leaves no part lit.
            ClearShimmer();
        }

        /// <summary>No graphics device, or a dedicated server: nothing to draw.</summary>
        private static bool Headless()
        {
            // True when there is no graphics device, or on a dedicated server; when ZNet does not
            // exist yet, only the graphics check applies.
            if (SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null)
                return true;
            ZNet z = ZNet.instance;
            return z != null && z.IsDedicated();
        }

        /// <summary>A thrown spear re-forms in the hand of the character that threw it.</summary>
        internal static void OnThrown(Character ch)
        {
            // Nothing happens when the config entry is absent or switched off, or when FormOn is
            // off.
            if (ch == null || Draupnir.ReformAfterThrow == null || !Draupnir.ReformAfterThrow.Value || !FormOn)
                return;
            try
            {
                foreach (OlyDraupnirForm f in s_all)
                {
                    // Only non-failed hand pieces of exactly this character restart; Begin
                    // re-enables them if their form had already finished.
                    if (f && f._mode == Mode.Hand && ReferenceEquals(f._ch, ch) && !f._failed)
                        f.Begin(ReformSeconds, false);
                }
            }
            catch (Exception e) { Warn(e); }
        }

        /// <summary>A wrist band setting changed; stowed spears re-place their band next frame.</summary>
        internal static void BandSettingsChanged() { s_bandVersion++; }

        /// <summary>Whether the form animation is switched on, read live from the config.</summary>
        private static bool FormOn
        {
            // A missing config entry counts as switched on.
            get { return Draupnir.FormFromRing == null || Draupnir.FormFromRing.Value; }
        }

        // ---- the tick ---------------------------------------------------------------

        private int _frame = -1;
        /// <summary>
        /// Chest hash at the last band placement; the starting value of -1 makes the first
        /// comparison in UpdateBand differ.
        /// </summary>
        private int _chest = -1;

        private void Tick()
        {
            // The event can still reach a destroyed or inactive instance, so both cases are
            // checked; the frame check then keeps the tick to one run per frame even if the event
            // fires more than once.
            if (!this || !isActiveAndEnabled) return;
            int frame = Time.frameCount;
            if (frame == _frame) return;
            _frame = frame;
            try
            {
                // Nothing is posed until Resolve succeeds; it returns false while waiting for a
                // parent or after marking the instance failed.
                if (_mode == Mode.Unresolved && !Resolve()) return;
                float dt = Time.deltaTime;
                switch (_mode)
                {
                    case Mode.Hand:
                        // A finished form turns the component off, which unhooks the tick until
                        // Begin runs again.
                        if (!_forming) { enabled = false; return; }
                        // Attacking or blocking finishes the form at once.
                        if (_interruptible && _ch != null && (_ch.InAttack() || _ch.IsBlocking()))
                            _t = _len * ShimmerEnd;
                        _t += dt;
                        // u is the form fraction; past 1 the pose stays whole while the glow fades
                        // until u reaches ShimmerEnd, so a 0.35 s form ends its glow at 0.35 ×
                        // 1.29 ≈ 0.45 s.
                        float u = _len > 0f ? _t / _len : 1f;
                        Pose(u);
                        // Glow weight falls linearly from 1 at u = 0 to 0 at u = ShimmerEnd.
                        Shimmer(1f - Mathf.Clamp01(u / ShimmerEnd));
                        if (u >= ShimmerEnd)
                        {
                            _forming = false;
                            // Snaps to the rest pose and clears the glow; the next tick finds
                            // _forming false and disables the component.
                            ShowWhole();
                            ClearShimmer();
                        }
                        break;

                    case Mode.PutAway:
                        if (_folding)
                        {
                            _t += dt;
                            // v runs from 1 (whole) down to 0 (folded), so the fold plays the form
                            // pose in reverse.
                            float v = 1f - Mathf.Clamp01(_t / FoldSeconds);
                            Pose(v);
                            // Glow weight is 0 at both ends and peaks mid-fold; at v = 0.5 it is
                            // min(1, 0.6) × 0.5 × 2 = 0.6.
                            Shimmer(Mathf.Clamp01(1.2f * (1f - v)) * v * 2f);
                            if (_t >= FoldSeconds)
                            {
                                _folding = false;
                                ClearShimmer();
                                // After the fold everything on the spear is hidden, and only the
                                // band remains.
                                HideSpear();
                            }
                        }
                        // Runs every frame while put away, so a PutAway piece stays enabled and
                        // its band keeps following the bone.
                        UpdateBand();
                        break;

                    default:
                        // Display pieces never animate.
                        ShowWhole();
                        // A display piece hides its band, then the component stops.
                        if (m_band) m_band.enabled = false;
                        enabled = false;
                        break;
                }
            }
            catch (Exception e) { Fail(e); }
        }

        /// <summary>
        /// Work out what this piece is once its parent is known: in the hand, put away on the
        /// back, or a display piece.
        /// </summary>
        private bool Resolve()
        {
            // Without these transforms nothing can be posed, so the instance stops for good
            // without logging.
            if (!m_pivot || !m_head || !m_upper || !m_lower || !m_hinge)
            {
                _failed = true;
                enabled = false;
                return false;
            }
            Transform parent = transform.parent;
            if (parent == null)
            {
                // Waits up to ParentWaits ticks for a parent; on the fourth parentless tick the
                // piece becomes a display piece.
                if (++_waits <= ParentWaits) return false;
                _mode = Mode.Display;
                return true;
            }
            // Material slot counts are taken once here, so later material changes are not seen by
            // the glow code.
            _parts = new Renderer[] { m_ring, m_headR, m_upperR, m_tailR, m_lowerR };
            _slots = new int[_parts.Length];
            for (int i = 0; i < _parts.Length; i++)
                _slots[i] = _parts[i] ? _parts[i].sharedMaterials.Length : 0;

            VisEquipment vis = GetComponentInParent<VisEquipment>();
            if (m_back)
            {
                // Only a player's own back slot counts; armor stands, non-players and any other
                // parent produce a display piece.
                if (vis != null && !vis.m_isArmorStand && vis.GetComponent<Player>() && vis.m_rightHand
                    && vis.m_backTwohandedMelee != null && parent == vis.m_backTwohandedMelee)
                {
                    _mode = Mode.PutAway;
                    _vis = vis;
                    // The put-away time lets a redraw within QuickWindow use the short form.
                    if (s_putAway.Count > 64) s_putAway.Clear();
                    s_putAway[vis] = Time.time;
                    // The stowed piece is moved onto the right hand, where the spear is hidden and
                    // only the band is shown.
                    ToHand(vis);
                    // Did this hand's spear just go away? Then fold it back into the ring.
                    bool reform = FormOn
                             && s_handGone.TryGetValue(vis, out float gone)
                             && Time.time - gone <= StampWindow;
                    s_handGone.Remove(vis);  // one trigger, one reform
                    if (reform)
                    {
                        _folding = true;
                        _t = 0f;
                        ShowWhole();
                    }
                    else HideSpear();
                    // 0 never matches s_bandVersion, which starts at 1 and only grows, so the
                    // first UpdateBand always places the band.
                    _bandVer = 0;
                    return true;
                }
                _mode = Mode.Display;
                return true;
            }

            // HAND.
            Character ch = vis != null ? vis.GetComponent<Character>() : null;
            ZNetView zn = ch != null ? ch.GetComponent<ZNetView>() : null;
            // A hand piece needs a character with a valid ZNetView, sitting directly under the
            // right hand and not on an armor stand.
            if (ch != null && vis.m_rightHand && parent == vis.m_rightHand
                && !vis.m_isArmorStand && zn != null && zn.IsValid())
            {
                _mode = Mode.Hand;
                _ch = ch;
                _vis = vis;
                // Form time comes from config with a 0.05 s floor, or 0.35 s if the entry is
                // missing; a redraw within 3 s of putting away is capped at QuickSeconds, so a
                // 0.35 s setting becomes 0.15 s.
                float seconds = Mathf.Max(0.05f,
                    Draupnir.FormSeconds != null ? Draupnir.FormSeconds.Value : 0.35f);
                if ((Draupnir.QuickForm == null || Draupnir.QuickForm.Value)
                    && s_putAway.TryGetValue(vis, out float stowed)
                    && Time.time - stowed < QuickWindow)
                    seconds = Mathf.Min(seconds, QuickSeconds);
                // The put-away stamp is consumed whether or not it shortened the form.
                s_putAway.Remove(vis);
                if (FormOn) Begin(seconds, true);
                else ShowWhole();
                return true;
            }
            _mode = Mode.Display;
            return true;
        }

        /// <summary>
        /// Restarts from the empty pose and re-enables the component, which re-hooks the tick
        /// through OnEnable.
        /// </summary>
        private void Begin(float seconds, bool interruptible)
        {
            _len = seconds;
            _t = 0f;
            _forming = true;
            _interruptible = interruptible;
            Pose(0f);
            if (!enabled) enabled = true;
        }

        private void ToHand(VisEquipment vis)
        {
            // Keeps the world pose while reparenting, then zeroes the local transform so the piece
            // sits at the hand bone's origin.
            transform.SetParent(vis.m_rightHand, true);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            Transform hp = DraupnirModel.HandPivot;
            // When a hand pivot template exists, the pivot takes its local position, rotation and
            // scale.
            if (hp)
            {
                m_pivot.localPosition = hp.localPosition;
                m_pivot.localRotation = hp.localRotation;
                m_pivot.localScale = hp.localScale;
            }
            // The band is placed relative to the hand bone's parent, or relative to the hand
            // itself when it has no parent.
            _bone = vis.m_rightHand.parent != null ? vis.m_rightHand.parent : vis.m_rightHand;
        }

        // ---- the band ---------------------------------------------------------------

        private void UpdateBand()
        {
            // The band stays hidden during the fold, when switched off in config, and when no bone
            // is known.
            bool show = m_band && m_bandT && _bone != null
                && (Draupnir.ShowWristBand == null || Draupnir.ShowWristBand.Value) && !_folding;
            if (m_band && m_band.enabled != show) m_band.enabled = show;
            if (!show) return;

            // In finger mode the band follows the finger bone every frame; if the bone is not
            // found, the band is hidden and the search runs again next frame.
            if (DraupnirModel.FingerRing)
            {
                if (!_finger && _vis != null)
                    _finger = Utils.FindChild(_vis.transform, "RightHandIndex1");
                if (_finger)
                {
                    m_bandT.SetPositionAndRotation(_finger.position, _finger.rotation);
                    float fs = Mathf.Abs(transform.lossyScale.x);
                    // Dividing by the piece's lossy scale keeps the band at unit world size; a
                    // near-zero scale falls back to 1 to avoid dividing by zero.
                    m_bandT.localScale = Vector3.one / (fs > 1e-6f ? fs : 1f);
                }
                else if (m_band.enabled) m_band.enabled = false;
                return;
            }

            // Re-placed only when the chest item or a band setting changes.
            int chest = ChestHash(_vis);
            // Skipped unless the chest item or the band settings version has changed since the
            // last placement.
            if (_bandVer == s_bandVersion && chest == _chest) return;
            _bandVer = s_bandVersion;
            _chest = chest;
            // A hash of 0, meaning no chest or no field access, never counts as a long-bracer
            // chest.
            bool bracers = chest != 0 && LongChests().Contains(chest);
            Vector3 off = bracers
                ? Value(Draupnir.BandOffsetBracers, new Vector3(0f, -0.05f, 0f))
                : Value(Draupnir.BandOffset, new Vector3(0f, -0.02f, 0f));
            float size = bracers ? Value(Draupnir.BandSizeBracers, 1.15f) : Value(Draupnir.BandSize, 1f);
            Vector3 rot = Value(Draupnir.BandRotation, Vector3.zero);
            m_bandT.SetPositionAndRotation(_bone.position + _bone.rotation * off,
                                           _bone.rotation * Quaternion.Euler(rot));
            // Divided by the lossy scale so the band keeps the configured size on a scaled player.
            float ls = Mathf.Abs(transform.lossyScale.x);
            // With the bracer size 1.15 on a piece of lossy scale 1.1, the local scale is 1.15 /
            // 1.1 ≈ 1.045; sizes below 0.05 are raised to 0.05.
            m_bandT.localScale = Vector3.one * (Mathf.Max(0.05f, size) / (ls > 1e-6f ? ls : 1f));
        }

        private static T Value<T>(BepInEx.Configuration.ConfigEntry<T> e, T def)
        {
            // A missing config entry yields the given default.
            return e != null ? e.Value : def;
        }

        /// <summary>The equipment's current chest item hash, read through a lazily created field ref.</summary>
        private static int ChestHash(VisEquipment vis)
        {
            if (vis == null) return 0;
            // The field ref is bound once; a failed bind is logged once and leaves the ref null,
            // so every later call returns 0.
            if (!s_chestBound)
            {
                s_chestBound = true;
                try { s_chestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash"); }
                catch (Exception e)
                {
                    Jotunn.Logger.LogWarning("Draupnir Spear: no chest armour check for the wrist band ("
                        + e.Message + ")");
                }
            }
            return s_chestHash != null ? s_chestHash(vis) : 0;
        }

        private static readonly HashSet<int> s_longChests = new HashSet<int>();
        private static string s_longChestsFrom;

        private static HashSet<int> LongChests()
        {
            string cfg = Draupnir.LongBracerChests != null ? Draupnir.LongBracerChests.Value : "";
            // Reparses only when the config text changes; the first call always parses because the
            // cached text starts as null.
            if (cfg == s_longChestsFrom) return s_longChests;
            s_longChestsFrom = cfg;
            s_longChests.Clear();
            foreach (string tok in (cfg ?? "").Split(','))
            {
                string t = tok.Trim();
                // Names are trimmed, empty tokens are skipped, and each name is stored as its
                // stable hash for comparison with the chest hash.
                if (t.Length > 0) s_longChests.Add(t.GetStableHashCode());
            }
            return s_longChests;
        }

        // ---- the pose ---------------------------------------------------------------

        private static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            // Smoothstep: 0 for x ≤ 0, 1 for x ≥ 1, with zero slope at both ends; Smooth(0.7) =
            // 0.49 × 1.6 = 0.784.
            return x * x * (3f - 2f * x);
        }

        /// <summary>
        /// Lays the spear out at form fraction u: the shaft grows first, then the head and hinge.
        /// </summary>
        private void Pose(float u)
        {
            // a drives the shaft and b drives the head and hinge, and the two overlap between
            // HeadStart and ShaftEnd; at u = 0.5, a = Smooth(0.5 / 0.714 ≈ 0.7) ≈ 0.784 and b = 0,
            // so only the shaft is growing.
            float a = Smooth(u / ShaftEnd);
            float b = Smooth((u - HeadStart) / (1f - HeadStart));

            float dstLen = DraupnirModel.RingPoint.y;
            float dstHead = DraupnirModel.HeadBase.y;
            Vector3 h = DraupnirModel.Hinge;

            // Lengths are floored at 0.001 so no part is ever scaled to exactly zero.
            float La = Mathf.Max(a, 0.001f), Lb = Mathf.Max(b, 0.001f);
            // Scales before positions, always.
            m_upper.localScale = new Vector3(1f, La, 1f);
            // At La = 0 the shaft parts collapse to the ring point's height; at La = 1 they sit at
            // rest, with scale 1 and position 0.
            m_upper.localPosition = new Vector3(0f, dstLen * (1f - La), 0f);
            m_lower.localScale = new Vector3(1f, La, 1f);
            m_lower.localPosition = new Vector3(0f, dstLen * (1f - La), 0f);

            // The head's base slides from the ring point to its rest height along with the shaft,
            // and the head is scaled about its origin, then shifted so its base stays on that
            // point; at La = Lb = 1 the offset is 0.
            float headBase = dstLen + La * (dstHead - dstLen);
            m_head.localScale = new Vector3(Lb, Lb, Lb);
            m_head.localPosition = new Vector3(0f, headBase - Lb * dstHead, 0f);
            m_hinge.localScale = new Vector3(Lb, Lb, Lb);
            m_hinge.localPosition = new Vector3(h.x, dstLen + La * (h.y - dstLen), h.z);

            // Parts below 0.01 of their length are hidden rather than drawn as slivers, while the
            // ring always shows.
            Enable(m_ring, true);
            Enable(m_upperR, a > 0.01f);
            Enable(m_lowerR, a > 0.01f);
            Enable(m_headR, b > 0.01f);
            Enable(m_tailR, b > 0.01f);
        }

        /// <summary>
        /// Rest pose: every part at unit scale and zero offset, except the hinge, which returns to
        /// its model position.
        /// </summary>
        private void ShowWhole()
        {
            if (m_upper) { m_upper.localScale = Vector3.one; m_upper.localPosition = Vector3.zero; }
            if (m_lower) { m_lower.localScale = Vector3.one; m_lower.localPosition = Vector3.zero; }
            if (m_head) { m_head.localScale = Vector3.one; m_head.localPosition = Vector3.zero; }
            if (m_hinge) { m_hinge.localScale = Vector3.one; m_hinge.localPosition = DraupnirModel.Hinge; }
            Enable(m_ring, true);
            Enable(m_headR, true);
            Enable(m_upperR, true);
            Enable(m_tailR, true);
            Enable(m_lowerR, true);
        }

        private void HideSpear()
        {
            // Hides the ring too, so a stowed piece draws nothing except its separate band.
            Enable(m_ring, false);
            Enable(m_headR, false);
            Enable(m_upperR, false);
            Enable(m_tailR, false);
            Enable(m_lowerR, false);
        }

        private static void Enable(Renderer r, bool on)
        {
            // Writes only on a change, and skips missing renderers.
            if (r && r.enabled != on) r.enabled = on;
        }

        // ---- the pull's glow --------------------------------------------------------

        private static MaterialPropertyBlock s_block;
        /// <summary>
        /// An empty block written to a slot removes that slot's overrides; like s_block, it is
        /// shared by all instances.
        /// </summary>
        private static MaterialPropertyBlock s_empty;
        /// <summary>
        /// Set by Shimmer so that ClearShimmer only writes after a glow was applied.
        /// </summary>
        private bool _shimmering;
        private static readonly int s_emColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int s_emMap = Shader.PropertyToID("_EmissionMap");
        private static readonly Color PaleGold = new Color(1f, 0.86f, 0.55f, 1f);

        /// <summary>
        /// A pale-gold emission overlay of weight w on every visible part, applied through
        /// property blocks so the materials are left untouched.
        /// </summary>
        private void Shimmer(float w)
        {
            if (_parts == null) return;
            // A weight near 0 clears the glow instead of writing a black emission.
            if (w <= 0.001f) { ClearShimmer(); return; }
            if (s_block == null) s_block = new MaterialPropertyBlock();
            float floor = 0.25f;
            // The config multiplier has a 0.25 floor; with weight 0.5 and a multiplier of 1, the
            // intensity is 0.8 and the color is about (0.8, 0.69, 0.44).
            float intensity = 1.6f * w * (Draupnir.SpearGlow != null ? Mathf.Max(floor, Draupnir.SpearGlow.Value) : 1f);
            var col = new Color(PaleGold.r * intensity, PaleGold.g * intensity, PaleGold.b * intensity, 1f);
            for (int i = 0; i < _parts.Length; i++)
            {
                Renderer r = _parts[i];
                // Hidden parts are skipped; a part hidden mid-glow keeps its last overrides until
                // ClearShimmer runs.
                if (!r || !r.enabled) continue;
                for (int s = 0; s < _slots[i]; s++)
                {
                    // Reads the slot's current block first so its other overrides are kept, then
                    // sets the emission map to white and applies the tinted color.
                    r.GetPropertyBlock(s_block, s);
                    s_block.SetTexture(s_emMap, Texture2D.whiteTexture);
                    s_block.SetColor(s_emColor, col);
                    r.SetPropertyBlock(s_block, s);
                }
            }
            _shimmering = true;
        }

        private void ClearShimmer()
        {
            if (!_shimmering || _parts == null) return;
            _shimmering = false;
            if (s_empty == null) s_empty = new MaterialPropertyBlock();
            for (int i = 0; i < _parts.Length; i++)
            {
                Renderer r = _parts[i];
                if (!r) continue;
                // This replaces every per-slot override on these renderers, not only the emission
                // values.
                for (int s = 0; s < _slots[i]; s++) r.SetPropertyBlock(s_empty, s);
            }
        }

        /// <summary>
        /// _ch and _vis are set by Resolve for hand and put-away pieces, _bone by ToHand, and
        /// _finger is found lazily in finger mode.
        /// </summary>
        private Character _ch;
        private VisEquipment _vis;
        private Transform _bone, _finger;
        private Renderer[] _parts;
        /// <summary>
        /// Material slot count for each entry of _parts, taken in Resolve; 0 for a missing
        /// renderer.
        /// </summary>
        private int[] _slots;

        private Mode _mode = Mode.Unresolved;

        /// <summary>
        /// Ticks spent without a parent, compared against ParentWaits.
        /// </summary>
        private int _waits;
        private int _bandVer;
        private bool _failed;
        private bool _forming, _folding, _interruptible;
        /// <summary>
        /// _t is the elapsed seconds of the current form or fold, and _len is the form length set
        /// by Begin.
        /// </summary>
        private float _t, _len;

        /// <summary>
        /// Bumped by BandSettingsChanged; each instance compares its own _bandVer with it to decide
        /// whether to re-place the band.
        /// </summary>
        private static int s_bandVersion = 1;
        private static HarmonyLib.AccessTools.FieldRef<VisEquipment, int> s_chestHash;
        private static bool s_chestBound;
        /// <summary>
        /// Shared across instances, so the failure warning is logged at most once.
        /// </summary>
        private static bool s_warned;

        /// <summary>Stops animating for good: a stowed spear stays hidden, any other shows whole.</summary>
        private void Fail(Exception e)
        {
            // _failed is set first so that OnEnable will not hook the tick again.
            _failed = true;
            try
            {
                ClearShimmer();
                if (_mode == Mode.PutAway)
                {
                    HideSpear();
                    if (m_band) m_band.enabled = false;
                }
                else ShowWhole();
            }
            catch (Exception) { }
            // Cleanup errors are swallowed so the component is still disabled and the original
            // error still logged.
            enabled = false;
            Warn(e);
        }

        private static void Warn(Exception e)
        {
            if (s_warned) return;
            s_warned = true;
            Jotunn.Logger.LogWarning("Draupnir Spear form failed (the spear shows whole): " + e);
        }
    }
}
