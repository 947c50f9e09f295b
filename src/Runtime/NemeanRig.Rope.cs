/*
 * Builds each chain between a hand and its head. It first picks a path: a straight line, a
 * parabola sagging under one head's own slack, or a verlet rope when the shared chain slack is
 * set. It then walks that path, laying pooled link transforms at even spacing. Rope state is kept
 * per side in _rope and _ropeOld, and starts over whenever another path type is used or the rope
 * goes unseen for more than 0.2 s. Chain reads _chainSlack, _chainGround and _sideSlack, so it
 * must run after Shots has set them for the frame.
 */
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The chains: a straight line, a fixed sag, or a rope run as verlet over sixteen segments kept
// above the ground, with the links laid along it.
public partial class NemeanRig
{
  /// <summary>
  /// Each path has RopeN + 1 points, and both end points are pinned to the hand and the head.
  /// </summary>
  private const int RopeN = 16;
  private const int RopeIterations = 12;
  /// <summary>
  /// Rest length grows with slack: a 2 m chord at slack 1 gives segments of 2 × 1.35 / 16 ≈ 0.169
  /// m, so the rope is longer than the chord and has room to droop.
  /// </summary>
  private const float RopeExtra = 0.35f;
  private const float RopeDamping = 0.985f;
  private const float LinkPitch = 0.029f;

  private float _chainSlack;
  private float _chainGround = float.NegativeInfinity;
  private readonly Vector3[][] _rope = { new Vector3[RopeN + 1], new Vector3[RopeN + 1] };
  private readonly Vector3[][] _ropeOld = { new Vector3[RopeN + 1], new Vector3[RopeN + 1] };
  private readonly bool[] _ropeLive = new bool[2];
  private readonly float[] _ropeSeen = new float[2];
  private readonly Vector3[] _line = new Vector3[2];

  // A parabola hung below the line, for a chain going slack on its own side.
  private Vector3[] Sag(int side, Vector3 a, Vector3 b, float slack)
  {
    var r = _rope[side];
    // The drop 4u(1−u)·len peaks at len in the middle, where u = 0.5. For a 2 m chord at slack 1,
    // len = 2 × √(1.05/8) ≈ 0.72 m.
    float len = Vector3.Distance(a, b) * Mathf.Sqrt(1.05f * Mathf.Clamp01(slack) / 8f);
    for (int i = 0; i <= RopeN; i++)
    {
      float u = (float)i / RopeN;
      r[i] = Vector3.Lerp(a, b, u) + Vector3.down * (4f * u * (1f - u) * len);
    }
    return r;
  }

  // The previous frame is kept as well, since verlet reads a point through its motion.
  private Vector3[] Rope(int side, Vector3 a, Vector3 b, float slack)
  {
    var r = _rope[side]; var o = _ropeOld[side];
    // A fresh or stale rope is laid straight along the chord, with old positions equal to new
    // ones, so it starts with no velocity.
    if (!_ropeLive[side] || Time.time - _ropeSeen[side] > 0.2f)
    {
      for (int i = 0; i <= RopeN; i++) r[i] = o[i] = Vector3.Lerp(a, b, (float)i / RopeN);
      _ropeLive[side] = true;
    }
    _ropeSeen[side] = Time.time;
    float seg = Vector3.Distance(a, b) * (1f + RopeExtra * slack) / RopeN;
    // The step is clamped so a long frame cannot throw the points far. Gravity enters as a
    // displacement of g·h² per step.
    float h = Mathf.Clamp(Time.deltaTime, 0.001f, 0.033f);
    var g = Physics.gravity * (h * h);
    // _chainGround is negative infinity except during the smash, so outside it this floor never
    // holds a point up.
    float floor = _chainGround + 0.03f;
    for (int i = 1; i < RopeN; i++)
    {
      // In verlet, velocity is read from the last two positions, and it is damped by 1.5% each
      // step. Only the interior points move.
      var v = (r[i] - o[i]) * RopeDamping;
      o[i] = r[i];
      r[i] += v + g;
    }
    r[0] = o[0] = a; r[RopeN] = o[RopeN] = b;
    for (int it = 0; it < RopeIterations; it++)
    {
      for (int i = 0; i < RopeN; i++)
      {
        var d = r[i + 1] - r[i]; float len = d.magnitude;
        if (len < 1e-6f) continue;
        // Each correction pulls the segment back to its rest length. An end segment puts the whole
        // correction on its free point, because the pinned end must not move. Inner segments split
        // the correction evenly.
        var corr = d * ((len - seg) / len);
        if (i == 0) r[1] -= corr;
        else if (i + 1 == RopeN) r[i] += corr;
        else { r[i] += corr * 0.5f; r[i + 1] -= corr * 0.5f; }
      }
      // The floor is applied inside every iteration, so the length constraints cannot push points
      // back under it.
      for (int i = 1; i < RopeN; i++) if (r[i].y < floor) r[i].y = floor;
    }
    return r;
  }

  private void Chain(int side, Vector3 hand, Quaternion handRot, float outDist, float scale)
  {
    var head = side == 0 ? _headR : _headL;
    if (outDist <= 0.08f || !head || !NemeanCestus.Link ||
        (NemeanCestus.LinkMats == null || NemeanCestus.Chains?.Value == false))
    { HideLinks(side, 0); return; }
    float cs = (NemeanCestus.LinkScale?.Value ?? 1.4f) * scale;
    float pitch = LinkPitch * cs;
    var a = hand; var b = head.position;
    var chord = b - a; float dist = chord.magnitude; var chordDir = chord / dist;
    int segCount;
    Vector3[] path;
    // A side's own sag applies only when the shared slack is off. Using it marks the rope dead, so
    // the verlet state restarts cleanly the next time it is needed.
    if (_chainSlack <= 0.001f && _sideSlack[side] > 0.001f) { _ropeLive[side] = false; path = Sag(side, a, b, _sideSlack[side]); segCount = RopeN; }
    else if (_chainSlack > 0.001f) { path = Rope(side, a, b, _chainSlack); segCount = RopeN; }
    else
    {
      _ropeLive[side] = false;
      path = _line;
      path[0] = a; path[1] = b;
      segCount = 1;
    }
    float len = 0; for (int i = 0; i < segCount; i++) len += Vector3.Distance(path[i], path[i + 1]);
    // Example: a 2 m path at the default link scale gives a pitch of 0.0406 m, so 50 links at 0.04
    // m each. The count is held between 1 and 400.
    int count = Mathf.Clamp(Mathf.CeilToInt(len / pitch), 1, 400);
    float spacing = len / count;
    int seg = 0; float walked = 0f; float segLen = Vector3.Distance(path[0], path[1]);
    var links = _links[side];
    float pScale = transform.lossyScale.x;
    // localScale is set in parent space, so dividing by the parent's scale keeps each link's world
    // size at cs.
    var scaleL = Vector3.one * (cs / (Mathf.Abs(pScale) > 1e-6f ? pScale : 1f));
    var side0 = handRot * Vector3.right;
    for (int i = 0; i < count; i++)
    {
      Transform t;
      if (i < links.Count) t = links[i];
      else
      {
        // The pool only grows. Links past this frame's count are hidden by HideLinks rather than
        // destroyed.
        var go = new GameObject("OLY_nemean_link") { layer = 12 };
        go.transform.SetParent(transform, false);
        go.AddComponent<MeshFilter>().sharedMesh = NemeanCestus.Link;
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = NemeanCestus.LinkMats;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        t = go.transform; links.Add(t);
      }
      if (!t.gameObject.activeSelf) t.gameObject.SetActive(true);
      // Each link sits in the middle of its slot. u only increases, so the segment walk below only
      // moves forward.
      float u = (i + 0.5f) * spacing;
      while (seg < segCount - 1 && u > walked + segLen) { walked += segLen; seg++; segLen = Vector3.Distance(path[seg], path[seg + 1]); }
      var p0 = path[seg]; var p1 = path[seg + 1];
      var span = p1 - p0;
      var fwd = span.sqrMagnitude > 1e-8f ? span.normalized : chordDir;
      // Each link lies along its own segment of the path, every second one turned a quarter.
      var pos = Vector3.Lerp(p0, p1, segLen > 1e-5f ? Mathf.Clamp01((u - walked) / segLen) : 0f);
      var roll = Vector3.ProjectOnPlane(side0, fwd);
      if (roll.sqrMagnitude < 1e-6f) roll = Vector3.ProjectOnPlane(Vector3.up, fwd);
      var rot = Quaternion.LookRotation(roll.normalized, fwd);
      // Each odd link is turned a quarter about its own axis, so neighbouring links interlock.
      t.SetPositionAndRotation(pos, (i & 1) == 0 ? rot : rot * Quaternion.Euler(0, 90, 0));
      t.localScale = scaleL;
    }
    HideLinks(side, count);
  }

  /// <summary>
  /// Deactivates every pooled link from index from onward. A from of 0 hides the whole chain.
  /// </summary>
  private void HideLinks(int side, int from)
  {
    var links = _links[side];
    for (int i = from; i < links.Count; i++)
      if (links[i] && links[i].gameObject.activeSelf) links[i].gameObject.SetActive(false);
  }
}
