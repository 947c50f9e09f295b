/*
 * Lays the cestus out every frame just before rendering, either on the wearer's hands or on a
 * display stand. On the wearer, Place finds the bones once, picks the quality level's meshes, and
 * handles the holster on the first frame. It then poses the arms, frames each hand, and sets the
 * gauntlets and heads on them. While drawn, it runs the shot drivers, the leap home and the settle
 * swing, and it lays the chains last. LateUpdate curls the fingers after the animation and before
 * Place reads them. The static take, slack and settle settings are changed by console commands and
 * shared by every rig.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace OlympianArsenal.Runtime;

/// <summary>Places the Nemean cestus's gauntlets, lion heads and chains on the wearer's hands
/// before each render, or on a display stand, and sends the heads out on each shot.</summary>
public partial class NemeanRig : MonoBehaviour
{
  public bool m_sheathed;
  private VisEquipment _vis;
  private Transform _root;
  private ZNetView _nview;
  private OlyQualityLook _look;
  // Set while the cestus is shown on a display stand.
  internal Transform m_stand;
  private Transform _handR, _handL, _headR, _headL, _equipped;
  private Transform _foreR, _foreL, _wristR, _wristL, _indexR, _pinkyR, _indexL, _pinkyL;
  private Transform _upperR, _upperL, _spine1, _spine2, _headBone;
  private Transform[] _poseBones;
  /// <summary>
  /// Saved rotations in _poseBones order: _armPre holds each bone before this rig's pose, and
  /// _armPost holds it after.
  /// </summary>
  private readonly Quaternion[] _armPre = new Quaternion[6];
  private readonly Quaternion[] _armPost = new Quaternion[6];
  private bool _armPosed;
  /// <summary>
  /// Finger joints are stored at finger × 3 + joint, with fingers in FingerNames order. For
  /// example, the third middle joint is slot 8.
  /// </summary>
  private readonly Transform[] _fingerR = new Transform[15], _fingerL = new Transform[15];
  private bool _resolved;
  private int _level = -1;
  private MeshFilter[] _sleeveF = new MeshFilter[2], _headF = new MeshFilter[2];
  private readonly List<Transform>[] _links =
    new[] { new List<Transform>(), new List<Transform>() };
  /// <summary>
  /// Reads the VisEquipment's private current right item quality through Harmony's field access.
  /// </summary>
  private static readonly AccessTools.FieldRef<VisEquipment, int> RightQuality =
    AccessTools.FieldRefAccess<VisEquipment, int>("m_currentRightItemQuality");
  private float _shotStart = -1f;
  private int _shotHand = -1;
  internal int m_standQuality = 1;
  /// <summary>
  /// Each head's extension, from 0 at rest to 1 fully out: for this frame, for the previous frame,
  /// and as last written.
  /// </summary>
  private readonly float[] _eNow = new float[2], _ePrev = new float[2], _eLast = new float[2];
  private readonly float[] _sideSlack = new float[2];
  private int _slackFrame = -1;
  private readonly bool[] _wasOut = new bool[2];
  private readonly Vector3[] _lastOut = new Vector3[2];
  private readonly Vector3[] _settleDir = new Vector3[2];
  /// <summary>
  /// A value of -1 means no settle swing is running for that head.
  /// </summary>
  private readonly float[] _settleAt = { -1f, -1f };
  // When the heads are handed to the holster after being put away; -1 once done.
  private float _dropAt = -1f;
  private NemeanHolster.Note _note;
  private float _swapAt;
  private float _studyUntil = -1f;
  // When the heads started home after drawing; -1 once they are there.
  private float _leapAt = -1f;
  private readonly bool[] _leapHome = new bool[2];
  private readonly Vector3[] _leapFrom = new Vector3[2];
  private readonly Quaternion[] _leapRot = new Quaternion[2];
  private readonly bool[] _regrow = new bool[2];
  private readonly NemeanSand[] _sand = new NemeanSand[2];
  private readonly Renderer[][] _tinted = new Renderer[2][];
  private Color _sandColour;
  private bool _leapInit;
  // How far the gauntlets slide down the arm while sheathed.
  private const float SheathSlide = 0.1f;

  /// <summary>
  /// Place is run through onBeforeRender, so it must be unsubscribed in OnDisable.
  /// </summary>
  private void OnEnable()
  {
    Application.onBeforeRender += Place;
  }

  private static Quaternion[] s_fistR, s_fistL;

  private static readonly string[] FingerNames = { "Thumb", "Index", "Middle", "Ring", "Pinky" };
  /// <summary>
  /// Bend angles in degrees, three joints per finger in FingerNames order. The thumb comes first.
  /// </summary>
  private static readonly float[] FingerBend =
    { 30f, 45f, 40f, 95f, 105f, 80f, 95f, 105f, 80f, 90f, 115f, 70f, 100f, 100f, 100f };
  /// <summary>
  /// The three thumb joints bend about these axes; every other joint bends about its local x.
  /// </summary>
  private static readonly Vector3[] ThumbAxis =
    { new(0.3f, -0.2f, 0.93f), new(-0.2f, -0.45f, -0.87f), new(0f, 0.6f, -0.8f) };

  private static void BuildFist()
  {
    s_fistR = new Quaternion[15];
    s_fistL = new Quaternion[15];
    for (int i = 0; i < 15; i++)
    {
      Vector3 axis = i < 3 ? ThumbAxis[i].normalized : Vector3.right;
      s_fistR[i] = Quaternion.AngleAxis(FingerBend[i], axis);
      // The left hand uses the same angle about the axis with y and z negated, which mirrors the
      // right fist.
      s_fistL[i] = Quaternion.AngleAxis(FingerBend[i],
        new Vector3(axis.x, -axis.y, -axis.z));
    }
  }

  // The Fists setting: the fingers are curled after the animation has posed them.
  private void LateUpdate()
  {
    // && binds tighter than ||. The curl is skipped when the rig is sheathed with no drop pending,
    // or when the Fists setting is missing or off.
    if (m_sheathed && _dropAt < 0 ||
        OlympianArsenal.Weapons.NemeanCestus.Fists is not { } fist || !fist.Value)
      return;
    if (!_resolved && !Resolve()) return;
    if (s_fistR == null) BuildFist();
    for (int i = 0; i < 15; i++)
    {
      if (_fingerR[i]) _fingerR[i].localRotation = s_fistR[i];
      if (_fingerL[i]) _fingerL[i].localRotation = s_fistL[i];
    }
  }

  private void OnDisable()
  {
    Application.onBeforeRender -= Place;
    HideLinks(0, 0);
    HideLinks(1, 0);
    EndRegrow(0, true);
    EndRegrow(1, true);
    // The holster note records when the drawn or sheathed look went away. A sheath with the heads
    // not yet dropped records -1 instead of the time. Stand displays leave the note alone.
    if (_note != null && !m_stand)
    {
      if (m_sheathed)
        _note.SheathGone = _dropAt >= 0 ? -1f : Time.time;
      else
        _note.DrawnGone = Time.time;
    }
  }

  private bool Resolve()
  {
    var vis = GetComponentInParent<VisEquipment>();
    if (!vis) return false;
    _vis = vis; _root = vis.transform;
    _nview = vis.GetComponent<ZNetView>() ?? vis.GetComponentInParent<ZNetView>();
    var bones = vis.m_bodyModel ? vis.m_bodyModel.bones : null;
    if (bones == null) return false;
    foreach (var b in bones)
    {
      if (!b) continue;
      // Bone names like RightHandRing2 fill slot f × 3 + j; for that name it is 3 × 3 + 1 = 10.
      for (int f = 0; f < FingerNames.Length; f++)
      {
        string n = FingerNames[f];
        for (int j = 0; j < 3; j++)
        {
          if (b.name == $"RightHand{n}{j + 1}")
            _fingerR[f * 3 + j] = b;
          else if (b.name == $"LeftHand{n}{j + 1}")
            _fingerL[f * 3 + j] = b;
        }
      }
      switch (b.name)
      {
        case "RightForeArm": _foreR = b; break;
        case "LeftForeArm": _foreL = b; break;
        case "RightHand": _wristR = b; break;
        case "LeftHand": _wristL = b; break;
        case "RightHandIndex1": _indexR = b; break;
        case "RightHandPinky1": _pinkyR = b; break;
        case "LeftHandIndex1": _indexL = b; break;
        case "LeftHandPinky1": _pinkyL = b; break;
        // The ring finger stands in for the pinky only if no pinky has been seen yet. A later
        // Pinky1 bone overwrites it.
        case "RightHandRing1": if (!_pinkyR) _pinkyR = b; break;
        case "LeftHandRing1": if (!_pinkyL) _pinkyL = b; break;
        case "Head": _headBone = b; break;
        case "RightArm": _upperR = b; break;
        case "LeftArm": _upperL = b; break;
        case "Spine1": _spine1 = b; break;
        case "Spine2": _spine2 = b; break;
      }
    }
    // The forearms and wrists are required. Missing knuckle bones only change how Frame finds the
    // hand's turn.
    if (!_foreR || !_foreL || !_wristR || !_wristL) return false;
    if (!_indexR || !_pinkyR || !_indexL || !_pinkyL)
    {
      // No fingers: the hand frame falls back to the wrist bone's own turn.
      if (!s_warnedBones)
      {
        s_warnedBones = true;
        Jotunn.Logger.LogWarning($"Nemean Cestus: finger bones not found; the gauntlets use the hand bones' own turn (fit with F1)");
      }
    }
    FindParts();
    _resolved = true;
    return true;
  }

  /// <summary>
  /// Static, so the warning is logged once across all rigs.
  /// </summary>
  private static bool s_warnedBones;

  /// <summary>
  /// Returns level 1 when quality looks are off. Otherwise it takes the look's shown quality, falls
  /// back to the equipped right item's quality when that is 0 or less, and maps it through
  /// LookLevel.
  /// </summary>
  private int Level()
  {
    if (!QualityLooks.Enabled) return 1;
    int q = _look ? _look.ShownQuality : 0;
    if (q <= 0 && _vis) q = RightQuality(_vis);
    return QualityLooks.LookLevel(q);
  }

  // The sleeve mesh's depth below its pivot, or level IV's when the mesh gives none.
  private static float SleeveDepth(int lv)
  {
    // The depth is the distance from the pivot down to the mesh's lowest point. A mesh with min y
    // of -0.2 gives 0.2.
    var m = lv >= 1 && lv <= OlympianArsenal.Weapons.NemeanCestus.Sleeves.Length
      ? OlympianArsenal.Weapons.NemeanCestus.Sleeves[lv - 1] : null;
    float d = m ? -m.bounds.min.y : 0f;
    return d > 0.01f ? d : SleeveDepthL4;
  }

  private const float SleeveDepthL4 = 0.227f;

  internal void ShowOnStand(Transform stand, int quality)
  {
    m_stand = stand;
    // _level is reset so the next SetLevel swaps the meshes even if the level is unchanged.
    m_standQuality = Mathf.Max(1, quality);
    if (!_handR) FindParts();
    if ((bool)_look) _look.Apply(m_standQuality);
    _level = -1;
  }

  // Where each gauntlet stands on a display stand, in the stand's local x and z.
  private static readonly Vector2 StandSpotR = new(0.077f, 0.40f), StandSpotL = new(0.40f, -0.078f);

  // On a display stand the gauntlets stand at fixed spots, raised by the sleeve's depth, with
  // the heads set on them as on the hands.
  private void PlaceOnStand()
  {
    if (!_handR) FindParts();
    ShowHeads(true);
    int lv = QualityLooks.LookLevel(m_standQuality);
    SetLevel(lv);
    float s = OlympianArsenal.Weapons.NemeanCestus.ModelScale?.Value ?? 1f;
    Vector3 hoff = (OlympianArsenal.Weapons.NemeanCestus.HeadOffset?.Value ?? Vector3.zero) * s;
    Quaternion htilt =
      Quaternion.Euler(OlympianArsenal.Weapons.NemeanCestus.HeadTilt?.Value ?? Vector3.zero);
    float parent = transform.lossyScale.x;
    var local = Vector3.one * (s / (Mathf.Abs(parent) > 1e-6f ? parent : 1f));
    // The wrist rises 0.106 plus the scaled sleeve depth, so the sleeve's bottom rests on the
    // stand.
    float depth = 0.106f + SleeveDepth(lv) * s;
    for (int hand = 0; hand < 2; hand++)
    {
      var spot = hand == 0 ? StandSpotR : StandSpotL;
      var fwd = hand == 0 ? Vector3.forward : Vector3.right;
      // In stand space, the right gauntlet faces along Cross(forward, up), which is -x. The left
      // faces along Cross(right, up), which is +z.
      var hfr = m_stand.rotation * Quaternion.LookRotation(Vector3.Cross(fwd, Vector3.up),
        Vector3.up);
      Vector3 wrist = m_stand.TransformPoint(new Vector3(spot.x, depth, spot.y));
      Set(hand == 0 ? _handR : _handL, wrist, hfr, local);
      Set(hand == 0 ? _headR : _headL, wrist + hfr * hoff, hfr * htilt, local);
    }
    HideLinks(0, 0);
    HideLinks(1, 0);
  }

  // Swaps the sleeve and head meshes for the quality look's level.
  private void SetLevel(int lv)
  {
    // lv indexes the mesh arrays at lv − 1, so it must be at least 1 and within their length.
    if (lv == _level) return;
    _level = lv;
    for (int i = 0; i < 2; i++)
    {
      if (_sleeveF[i] && OlympianArsenal.Weapons.NemeanCestus.Sleeves[lv - 1])
        _sleeveF[i].sharedMesh = OlympianArsenal.Weapons.NemeanCestus.Sleeves[lv - 1];
      if (_headF[i] && OlympianArsenal.Weapons.NemeanCestus.Heads[lv - 1])
        _headF[i].sharedMesh = OlympianArsenal.Weapons.NemeanCestus.Heads[lv - 1];
    }
  }

  private void FindParts()
  {
    _handR = transform.Find("hand_R"); _handL = transform.Find("hand_L");
    _headR = transform.Find("head_R"); _headL = transform.Find("head_L");
    _sleeveF[0] = _handR ? _handR.Find("sleeve")?.GetComponent<MeshFilter>() : null;
    _sleeveF[1] = _handL ? _handL.Find("sleeve")?.GetComponent<MeshFilter>() : null;
    _headF[0] = _headR ? _headR.Find("model")?.GetComponent<MeshFilter>() : null;
    _headF[1] = _headL ? _headL.Find("model")?.GetComponent<MeshFilter>() : null;
    _equipped = transform.Find("equiped");
    var look = transform.Find("OLY_quality");
    _look = look ? look.GetComponent<OlyQualityLook>() : null;
  }

  private void ShowHeads(bool on)
  {
    if (_headR && _headR.gameObject.activeSelf != on) _headR.gameObject.SetActive(on);
    if (_headL && _headL.gameObject.activeSelf != on) _headL.gameObject.SetActive(on);
  }

  /// <summary>
  /// Sets the world pose and a parent-space scale, and does nothing when the part is missing.
  /// </summary>
  private static void Set(Transform t, Vector3 pos, Quaternion rot, Vector3 local)
  {
    if (!t) return;
    t.SetPositionAndRotation(pos, rot);
    t.localScale = local;
  }

  // The hand's frame: up along the forearm, forward out of the back of the hand, read across
  // the knuckles from index to pinky when both are there.
  private static void Frame(bool right, Transform fore, Transform wrist, Transform index,
    Transform pinky, Vector3 offset, Vector3 euler, out Vector3 pos, out Quaternion rot)
  {
    // Up runs from forearm to wrist. The cross order is flipped for the left hand so that forward
    // points out of the back of each hand. The offset is then applied in that frame.
    var up = wrist.position - fore.position;
    up = up.sqrMagnitude > 1e-8f ? up.normalized : wrist.up;
    Vector3 fwd;
    if (index && pinky)
    {
      var across = Vector3.ProjectOnPlane(index.position - pinky.position, up);
      if (across.sqrMagnitude < 1e-8f) across = Vector3.ProjectOnPlane(wrist.right, up);
      across.Normalize();
      fwd = right ? Vector3.Cross(across, up) : Vector3.Cross(up, across);
    }
    else
      fwd = Vector3.ProjectOnPlane(wrist.forward, up).normalized;
    if (fwd.sqrMagnitude < 1e-8f) fwd = Vector3.ProjectOnPlane(Vector3.up, up).normalized;
    var side = Vector3.Cross(fwd, up);
    rot = Quaternion.LookRotation(side, up) * Quaternion.Euler(euler);
    pos = wrist.position + rot * offset;
  }

  // Runs before each render, after the animation and the finger curl.
  private void Place()
  {
    // Unity may still call the handler for a destroyed object, which compares false in the first
    // check.
    if (!this || !isActiveAndEnabled) return;
    if (m_stand)
    {
      PlaceOnStand();
      return;
    }
    if (!_resolved && !Resolve()) return;
    SetLevel(Level());
    if (_note == null) HolsterFirstFrame();
    // Once the holster delay has passed, the heads are handed over a single time, and -1 marks
    // that as done.
    if (_dropAt >= 0f && Time.time >= _dropAt)
    {
      _dropAt = -1f;
      NemeanHolster.Drop(_note, _headR, _headL, _vis.GetComponent<Player>());
    }
    // Thrown means sheathed with the heads already dropped. The gauntlets then slide down the arm
    // and the heads are hidden.
    bool thrown = m_sheathed && _dropAt < 0f;
    float s = OlympianArsenal.Weapons.NemeanCestus.ModelScale?.Value ?? 1f;
    var offR = OlympianArsenal.Weapons.NemeanCestus.OffsetR?.Value ?? Vector3.zero;
    var offL = OlympianArsenal.Weapons.NemeanCestus.OffsetL?.Value ?? Vector3.zero;
    var eulR = OlympianArsenal.Weapons.NemeanCestus.EulerR?.Value ?? Vector3.zero;
    var eulL = OlympianArsenal.Weapons.NemeanCestus.EulerL?.Value ?? Vector3.zero;
    if (thrown) { offR.y -= SheathSlide; offL.y -= SheathSlide; }
    ShowHeads(!thrown);
    // The arms are posed before Frame reads the wrist and knuckle positions, so the gauntlets
    // follow the posed arms.
    ReachArms();
    Frame(true, _foreR, _wristR, _indexR, _pinkyR, offR, eulR, out Vector3 posR, out Quaternion rotR);
    Frame(false, _foreL, _wristL, _indexL, _pinkyL, offL, eulL, out Vector3 posL, out Quaternion rotL);
    float parent = transform.lossyScale.x;
    // localScale lands verbatim in parent space; dividing by the parent keeps the world size at s.
    var local = Vector3.one * (s / (Mathf.Abs(parent) > 1e-6f ? parent : 1f));
    Set(_handR, posR, rotR, local);
    Set(_handL, posL, rotL, local);
    var hoff = (OlympianArsenal.Weapons.NemeanCestus.HeadOffset?.Value ?? Vector3.zero) * s;
    var htilt =
      Quaternion.Euler(OlympianArsenal.Weapons.NemeanCestus.HeadTilt?.Value ?? Vector3.zero);
    var hR = posR + rotR * hoff; var hL = posL + rotL * hoff;
    var hqR = rotR * htilt; var hqL = rotL * htilt;
    Set(_headR, hR, hqR, local); Set(_headL, hL, hqL, local);
    if (_equipped && _handR) _equipped.SetPositionAndRotation(posR, rotR);
    // While sheathed with the drop still pending, the heads' poses keep being noted for the
    // holster.
    if (m_sheathed && !thrown) NoteHeads();
    if (_studyUntil > 0f) Study();
    // How far each head is out of its rest on the gauntlet this frame.
    float outR = 0f, outL = 0f;
    if (!m_sheathed)
    {
      // _ePrev moves forward only once per frame, so a second Place in the same frame compares
      // against the same previous value.
      if (Time.frameCount != _slackFrame)
      {
        _slackFrame = Time.frameCount;
        _ePrev[0] = _eLast[0]; _ePrev[1] = _eLast[1];
      }
      _eNow[0] = _eNow[1] = 0f;
      Shots(hR, hqR, hL, hqL, s, out outR, out outL);
      _eLast[0] = _eNow[0]; _eLast[1] = _eNow[1];
      // Slack is recomputed only while a head is moving or at either end of its travel. A head
      // that stops mid-way keeps its last sag.
      for (int i = 0; i < 2; i++)
        if (Mathf.Abs(_eNow[i] - _ePrev[i]) >= 1e-5f || _eNow[i] <= 0f || _eNow[i] >= 0.999f)
          _sideSlack[i] = SideSlack(_eNow[i], _ePrev[i]);
      if (SlackTake != "A")
        if (_eNow[0] > 0f || _eNow[1] > 0f)
        {
          if (Plugin.TraceAttacks?.Value == true)
            Jotunn.Logger.LogInfo($"nemean slack f{Time.frameCount} e {_eNow[0]:0.000}/{_eNow[1]:0.000} prev {_ePrev[0]:0.000}/{_ePrev[1]:0.000} " +
              $"slack {_sideSlack[0]:0.00}/{_sideSlack[1]:0.00}");
        }
      _sounds.Tick(_soundKind, _soundAge, _soundStart, outR, outL, _headR, _headL,
        hR, hL, _whipAt >= 0);
      // Over Shots, which set their own positions: the heads on their way home after drawing.
      if (_leapAt >= 0f) LeapHome(hR, hqR, hL, hqL, ref outR, ref outL);
      Settle(0, _headR, outR);
      Settle(1, _headL, outL);
      NoteHeads();
    }
    else
      _sideSlack[0] = _sideSlack[1] = 0f;
    // The chains go last, so they meet the heads where the shots, leap and settle left them.
    Chain(0, hR, hqR, outR, s);
    Chain(1, hL, hqL, outL, s);
  }

  // How much a head's chain sags while it goes out or comes home, by the slack take.
  private static float SideSlack(float e, float prev)
  {
    // Example: under take B with size 1, a head moving out from 0.4 to 0.5 gets a slack of (1 −
    // 0.5) × 1 = 0.5.
    if (SlackTake == "A" || e <= 0f || e >= 0.999f) return 0f;
    bool going = e > prev + 1e-5f;
    bool coming = e < prev - 1e-5f;
    // Take B sags only going out, C only coming home, and D both ways.
    if (!(going ? SlackTake == "B" || SlackTake == "D" : coming && (SlackTake == "C" || SlackTake == "D")))
      return 0f;
    return Mathf.Clamp01((1f - e) * SlackSize);
  }

  internal static string SlackTake = "B";
  internal static float SlackSize = 1f;
  internal static string ParryTake = "A";

  // Take B sends the left head this much after the right one; take A sends both together.
  internal static float ParryLag => ParryTake == "B" ? 0.09f : 0f;

  /// <summary>
  /// The first argument is matched without regard to case. Any value other than A or B keeps the
  /// current take. The reply always shows the take now in force.
  /// </summary>
  internal static string ParryCommand(string[] a)
  {
    if (a != null && a.Length >= 1)
    {
      string v = a[0].Trim().ToUpperInvariant();
      if (v == "A" || v == "B") ParryTake = v;
    }
    return "nemean parry: take " + ParryTake + " (A both heads together, B one-two)";
  }

  /// <summary>
  /// "size 2" sets the sag size, held within 0 to 3. Other values leave the settings unchanged.
  /// </summary>
  internal static string SlackCommand(string[] a)
  {
    if (a != null && a.Length >= 1)
    {
      string v = a[0].Trim().ToUpperInvariant();
      if (v == "A" || v == "B" || v == "C" || v == "D") SlackTake = v;
      else if (v == "SIZE" && a.Length >= 2 &&
        float.TryParse(a[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var f))
        SlackSize = Mathf.Clamp(f, 0f, 3f);
    }
    return $"nemean slack: take {SlackTake} (A off, B out, C home, D both), size {SlackSize:0.##}";
  }
  // The small swing a head makes as it comes to rest after a shot.
  internal static bool SettleOn = true;
  internal static float SettleSize = 0.03f;
  internal static float SettleTilt = 8f;
  internal static float SettleTime = 0.1f;

  /// <summary>
  /// While a head is out, its last position is kept. On the first frame back, the swing runs along
  /// the direction from that position to the rest point. With SettleTime 0.1, the swing lasts 0.15
  /// s; at t = 0.025 the weight is e^(−0.556) ≈ 0.57, giving about 0.017 m of shift and 4.6° of
  /// tilt.
  /// </summary>
  private void Settle(int i, Transform head, float outAmount)
  {
    if (!head) return;
    if (outAmount > 0.001f) { _wasOut[i] = true; _lastOut[i] = head.position; _settleAt[i] = -1f; return; }
    if (_wasOut[i])
    {
      _wasOut[i] = false;
      var swing = head.position - _lastOut[i];
      if (SettleOn && swing.sqrMagnitude > 1e-6f) { _settleDir[i] = swing.normalized; _settleAt[i] = Time.time; }
    }
    if (_settleAt[i] < 0f) return;
    float t = Time.time - _settleAt[i], len = SettleTime * 1.5f;
    if (t > len || !SettleOn) { _settleAt[i] = -1f; return; }
    // A damped swing past the rest point and back.
    float w = Mathf.Exp(-t / (SettleTime * 0.45f)) * Mathf.Sin(2f * Mathf.PI * t / SettleTime);
    // The tilt axis is horizontal and across the swing. It falls back to the head's right when the
    // swing is near vertical.
    var axis = Vector3.Cross(Vector3.up, _settleDir[i]);
    if (axis.sqrMagnitude < 1e-4f) axis = head.right;
    head.SetPositionAndRotation(head.position + _settleDir[i] * (SettleSize * w),
      Quaternion.AngleAxis(SettleTilt * w, axis.normalized) * head.rotation);
  }

  /// <summary>
  /// Takes on, off, or a key followed by a number. A number after any key is consumed, even when
  /// the key is not size, tilt or time.
  /// </summary>
  internal static string SettleCommand(string[] a)
  {
    for (int i = 0; i < a.Length; i++)
    {
      string v = a[i].ToLowerInvariant();
      if (v == "on") SettleOn = true; else if (v == "off") SettleOn = false;
      else if (i + 1 < a.Length && float.TryParse(a[i + 1],
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var f))
      {
        if (v == "size") SettleSize = f; else if (v == "tilt") SettleTilt = f;
        else if (v == "time") SettleTime = Mathf.Max(0.02f, f);
        i++;
      }
    }
    return $"nemean settle: {(SettleOn ? "on" : "off")} size {SettleSize:0.###} m tilt {SettleTilt:0.#} deg time {SettleTime:0.###} s";
  }

  /// <summary>
  /// Runs once per enable, after the first frame with a holster note. A sheath just put away holds
  /// the heads until the delay; a draw just made starts the leap home.
  /// </summary>
  private void HolsterFirstFrame()
  {
    _note = NemeanHolster.For(_vis);
    if (_note == null || !NemeanHolster.On) return;
    if (m_sheathed && NemeanHolster.JustPutAway(_note))
    {
      _swapAt = Time.time;
      _dropAt = Time.time + NemeanHolster.Delay;
    }
    else if (!m_sheathed && NemeanHolster.JustDrawn(_note))
    {
      _swapAt = Time.time;
      _leapAt = Time.time;
      _leapInit = false;
    }
    // With attack tracing on, the elbows are logged for 1.6 s after a swap.
    if (_swapAt > 0 && Plugin.TraceAttacks?.Value == true) _studyUntil = Time.time + 1.6f;
  }

  private void Study()
  {
    if (Time.time > _studyUntil) { _studyUntil = -1f; return; }
    string s = $"nemean holster {(m_sheathed ? "away" : "draw")} t={Time.time - _swapAt:0.000} " +
      $"elbowR={Straight(_upperR, _foreR, _wristR):0.00} elbowL={Straight(_upperL, _foreL, _wristL):0.00}" +
      (_dropAt >= 0 ? " (heads held)" : "");
    Jotunn.Logger.LogInfo(s);
  }

  // Elbow angle: 1 is an arm in line, 0 at right angles, -1 doubled back.
  private static float Straight(Transform upper, Transform fore, Transform wrist)
  {
    // Returns -2, outside the -1 to 1 range, when a bone is missing.
    if (!upper || !fore || !wrist) return -2f;
    return Vector3.Dot((fore.position - upper.position).normalized,
      (wrist.position - fore.position).normalized);
  }

  // Where the heads are, for the holster
  private void NoteHeads()
  {
    // Velocity is taken from the last noted position, and only once a first pose exists. The head
    // scale is not noted while regrowing, since the regrow shrinks the heads.
    if (_note == null || !_headR || !_headL) return;
    float dt = Mathf.Max(Time.deltaTime, 1e-3f);
    for (int i = 0; i < 2; i++)
    {
      var h = i == 0 ? _headR : _headL;
      if (_note.Posed) _note.Vel[i] = (h.position - _note.Pos[i]) / dt;
      _note.Pos[i] = h.position;
      _note.Rot[i] = h.rotation;
    }
    if (!Regrowing) _note.HeadScale = _headR.lossyScale.x;
    _note.Posed = true;
  }
}
