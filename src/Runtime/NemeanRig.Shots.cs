using System;
using HarmonyLib;
using OlympianArsenal.Weapons;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The per-shot drivers: which pose is playing and how far each head should be over it.
public partial class NemeanRig
{
  private Vector3 _followAt;
  private bool _followSeen;
  private bool _biteSeen;

  private void Shots(Vector3 posR, Quaternion rotR, Vector3 posL, Quaternion rotL,
    float scale, out float outR, out float outL)
  {
    outR = outL = 0f;
    _chainSlack = 0f;
    _chainGround = float.NegativeInfinity;
    int kind = NemeanShots.Current(_nview, out float age, out var target);
    _soundKind = kind;
    _soundAge = age;
    _soundStart = Time.time - age;
    if (kind == 0) { _shotStart = -1f; return; }
    float shot = Time.time - age;
    if (Mathf.Abs(shot - _shotStart) > 0.05f)
    {
      _shotStart = shot;
      _shotHand = -1;
      _followSeen = _biteSeen = false;
    }
    if (kind == 7)
    {
      // The chains go slack once the whip has landed, and tighten again as the reel pulls.
      float since = _whipAt >= 0f ? Time.time - _whipAt - SmashWhip : age - SmashWhip;
      _chainSlack = Mathf.SmoothStep(0f, 1f, since / DragLift) * (1f - 0.85f * NemeanPoses.ReelTension(age));
      _chainGround = target.y;
    }
    if (kind == 7 && age >= SmashHold)
    {
      float s = SmashReelCurve(age);
      if (s <= 0f) return;
      // Each head a quarter metre to a side of the target.
      var side = (_root ? _root.right : Vector3.right) * 0.25f;
      outR = Reel(_headR, posR, rotR, target + side, s, scale);
      outL = Reel(_headL, posL, rotL, target - side, s, scale);
    }
    else if (kind == 2)
    {
      // The heads trail behind his shoulders through the wind-up, and the whip starts once
      // his hands have swung back and come forward again.
      if (Mathf.Abs(shot - _windShot) > 0.05f)
      {
        _windShot = shot; _whipAt = -1f;
        _handsPeak = float.PositiveInfinity; _handsLast = float.NegativeInfinity;
      }
      if (_whipAt < 0f)
      {
        float e = SmashTrailCurve(age);
        _chainSlack = 0.6f;
        if (e <= 0f) { _trailSeen = false; return; }
        outR = Trail(0, _headR, posR, rotR, e, scale);
        outL = Trail(1, _headL, posL, rotL, e, scale);
        // The hands are measured against his head bone, along where he faces.
        var pitch = _headBone ? _headBone.position
          : _root ? _root.position + Vector3.up * 1.65f : Vector3.zero;
        var hands = (posR + posL) * 0.5f;
        float depth = _root ? Vector3.Dot(hands - pitch, _root.forward) : 1f;
        _handsPeak = Mathf.Min(_handsPeak, depth);
        if (e >= 0.5f && _handsPeak < WhipBackSwing &&
          depth > WhipHandsAhead &&
          depth > _handsLast)
          StartWhip(age);
        _handsLast = depth;
        if (_whipAt < 0f) return;
      }
      outR = outL = 0f;
      WhipNow(posR, rotR, posL, rotL, target, scale, out outR, out outL);
    }
    else if (kind == 7)
    {
      // Without a wind-up seen, the whip starts here; a start older than two seconds is stale.
      if (_whipAt < 0f || Time.time - _whipAt > 2f)
      {
        _whipAt = -1f;
        StartWhip(-1f);
        _whipAt = Time.time - Mathf.Min(age, SmashWhip);
        if (_nview != null && _nview.IsOwner()) LocalWhipLands = _whipAt + SmashWhip;
      }
      if (Mathf.Abs(shot - _hitShot) > 0.05f)
      {
        _hitShot = shot;
        if (Plugin.TraceAttacks?.Value == true && _nview && _nview.IsOwner())
          Jotunn.Logger.LogInfo($"Lion smash: hit frame {Time.time - _whipAt:0.000} s after the whip started");
      }
      WhipNow(posR, rotR, posL, rotL, target, scale, out outR, out outL);
    }
    else if (kind == 4)
    {
      // The lash: both heads out after the wind-up, one to each side of the target.
      float t = age - NemeanPoses.LashWindup;
      float u = LashCurve(t);
      _eNow[0] = _eNow[1] = Mathf.Max(0f, u);
      if (u <= 0f) return;
      outR = Fly(_headR, posR, rotR, LashPoint(target, t, 1f), u, false, scale);
      outL = Fly(_headL, posL, rotL, LashPoint(target, t, -1f), u, false, scale);
    }
    else if (kind == 5)
    {
      // The rebound: both heads bite the followed target, the left one later and briefer.
      var caught = NemeanShots.Followed(_nview);
      if (caught)
      {
        _followAt = caught.GetCenterPoint();
        _followSeen = true;
      }
      if (_followSeen) target = _followAt;
      var side = (_root ? _root.right : Vector3.right) * DragLift;
      float e0 = ReboundBiteCurve(age, RipAt());
      float e1 = ReboundLeftCurve(age, LeftAt());
      _eNow[0] = Mathf.Max(0f, e0);
      _eNow[1] = Mathf.Max(0f, e1);
      if (e0 > 0f)
        outR = Fly(_headR, posR, rotR, target + side, e0, false, scale);
      if (e1 > 0f)
        outL = Fly(_headL, posL, rotL, target - side, e1, false, scale);
    }
    else if (kind == 6)
    {
      float e = AnchorCurve(age);
      _eNow[0] = Mathf.Max(0f, e);
      if (e > 0f)
        outR = Fly(_headR, posR, rotR, target, e, false, scale);
      // On other clients the bite is shown once, if it is seen early enough.
      if (!_biteSeen && age >= 0.15f && _nview && _nview.IsValid() && !_nview.IsOwner())
      {
        _biteSeen = true;
        if (age < 0.65f)
          NemeanDust.BiteSeen(_root ? _root.position + Vector3.up * 1.2f : posR, target);
      }
    }
    else if (kind == 8)
    {
      // The counter: both heads out to either side of the target, the left one after the
      // parry take's lag.
      var side = (_root ? _root.right : Vector3.right) * DragLift;
      float u = CounterCurve(age);
      float v = CounterCurve(age - ParryLag);
      _eNow[0] = Mathf.Max(0f, u);
      _eNow[1] = Mathf.Max(0f, v);
      if (u > 0f)
        outR = Fly(_headR, posR, rotR, target + side, u, false, scale);
      if (v > 0f)
        outL = Fly(_headL, posL, rotL, target - side, v, false, scale);
    }
    else
    {
      // The one-head throws: the jab with the left head, the rest with the right.
      float e = kind == 3 ? CounterCurve(age) : JabCurve(age);
      if (e <= 0f) return;
      if (kind == 1) target = JabPoint(target);
      if (_shotHand < 0) _shotHand = kind == 1 ? 1 : 0;
      _eNow[_shotHand] = e;
      if (_shotHand == 0) outR = Fly(_headR, posR, rotR, target, e, false, scale);
      else outL = Fly(_headL, posL, rotL, target, e, false, scale);
    }
  }

  private Vector3 JabPoint(Vector3 mark)
  {
    if (!_root) return mark;
    var fwd = _root.forward; fwd.y = 0f;
    float reach = NemeanCestus.JabReach?.Value ?? 2.5f;
    var to = mark - _root.position; to.y = 0f;
    reach = Mathf.Clamp(to.magnitude, 0.6f, reach);
    return fwd.sqrMagnitude > 1e-6f
      ? _root.position + Vector3.up * 1.3f + fwd.normalized * reach
      : mark;
  }

  private void StartWhip(float age)
  {
    _whipAt = Time.time;
    // Leaving from wherever the trail got to, or from where the heads are.
    bool grew = _trailSeen && Time.time - _trailTime < 0.3f;
    _whipFrom[0] = grew ? _trailPos[0] : _headR ? _headR.position : Vector3.zero;
    _whipFrom[1] = grew ? _trailPos[1] : _headL ? _headL.position : Vector3.zero;
    if (_nview != null && _nview.IsOwner())
    {
      LocalWhipLands = _whipAt + SmashWhip;
      if (age >= 0 && Plugin.TraceAttacks?.Value == true)
        Jotunn.Logger.LogInfo($"Lion smash: whip starts {age:0.000} s after the start (hands passed the head)");
    }
  }

  private void WhipNow(Vector3 posR, Quaternion rotR, Vector3 posL, Quaternion rotL,
    Vector3 target, float scale, out float outR, out float outL)
  {
    // Both heads leave together, a quarter metre to the side as in the reel.
    float u = Mathf.Clamp01((Time.time - _whipAt) / SmashWhip);
    float e = u * u;
    var side = (_root ? _root.right : Vector3.right) * 0.25f;
    outR = Whip(_headR, posR, rotR, _whipFrom[0], target + side, e, scale);
    outL = Whip(_headL, posL, rotL, _whipFrom[1], target - side, e, scale);
  }

  // Nothing at first, then the trail grows out, holds and goes.
  private static float SmashTrailCurve(float t)
  {
    if (t < 0.05f) return 0f;
    if (t < 0.3f) return Mathf.SmoothStep(0f, 1f, (t - 0.05f) / 0.25f);
    if (t < 1.3f) return 1f;
    if (t < 1.6f) return Mathf.SmoothStep(1f, 0f, (t - 1.3f) / 0.3f);
    return 0f;
  }

  // A head trailing behind and above his hand, eased toward its mark so it lags the hand.
  private float Trail(int side, Transform head, Vector3 hand, Quaternion handRot,
    float e, float scale)
  {
    if (!head || !_root) return 0f;
    var pitch = _root.position + _root.up * 1.25f;
    var heading = (hand - pitch).normalized - _root.forward * 0.45f + _root.up * 0.25f;
    heading = heading.sqrMagnitude > 1e-6f ? heading.normalized : -_root.forward;
    var mark = hand + heading * (TrailLength * scale * e);
    var p = _trailSeen ? Vector3.Lerp(_trailPos[side], mark, 1f - Mathf.Exp(-14f * Time.deltaTime)) : mark;
    _trailPos[side] = p;
    if (side == 1) { _trailSeen = true; _trailTime = Time.time; }
    var look = p - hand;
    look = look.sqrMagnitude > 1e-6f ? look.normalized : heading;
    var roll = Vector3.ProjectOnPlane(handRot * Vector3.right, look);
    if (roll.sqrMagnitude < 1e-6f) roll = Vector3.ProjectOnPlane(Vector3.up, look);
    head.SetPositionAndRotation(p, Quaternion.LookRotation(Vector3.Cross(roll.normalized, look), look));
    return Vector3.Distance(hand, p);
  }

  // A quadratic bezier from where the head left over a raised midpoint to the target,
  // headed along its path with the roll following the wrist.
  private float Whip(Transform head, Vector3 hand, Quaternion handRot, Vector3 from,
    Vector3 target, float u, float scale)
  {
    if (!head) return 0f;
    var look = target - hand;
    float dist = look.magnitude;
    if (dist < 0.05f) return 0f;
    look /= dist;
    var mark = target - look * (SnoutLength * scale);
    var mid = (hand + mark) * 0.5f + Vector3.up * 4.5f;
    float v = 1f - u;
    var pos = v * v * from + 2f * u * v * mid + u * u * mark;
    var heading = 2f * v * (mid - from) + 2f * u * (mark - mid);
    if (heading.sqrMagnitude < 1e-6f) heading = look;
    heading.Normalize();
    var roll = Vector3.ProjectOnPlane(handRot * Vector3.right, heading);
    if (roll.sqrMagnitude < 1e-6f) roll = Vector3.ProjectOnPlane(Vector3.up, heading);
    head.SetPositionAndRotation(pos, Quaternion.LookRotation(Vector3.Cross(roll.normalized, heading), heading));
    return Vector3.Distance(hand, pos);
  }

  private static float SmashReelCurve(float t)
  {
    float left = NemeanPoses.ReelLeft(t);
    if (left >= 0f) return left;
    float u = (t - SmashHold) / SmashReelTime;
    return u >= 1f ? 0f : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(u));
  }
  private float Reel(Transform head, Vector3 hand, Quaternion handRot, Vector3 target,
    float s, float scale)
  {
    if (!head) return 0f;
    var look = target - hand;
    float dist = look.magnitude;
    if (dist < 0.05f) return 0f;
    look /= dist;
    var mark = target - look * (SnoutLength * scale);
    var mid = (hand + mark) * 0.5f + Vector3.up * 4.5f;
    // The heading the whip left it with, which the roll starts from.
    var from = (mark - mid).normalized;
    // Flat from his hand toward the mark: the head is lifted over the mark and reeled in
    // through a point a little out in front of him.
    var away = mark - hand; away.y = 0f;
    away = away.sqrMagnitude > 1e-4f ? away.normalized : _root ? _root.forward : Vector3.forward;
    float h = mark.y + DragLift * scale;
    var girl = _root ? _root.position : hand;
    var rise = new Vector3(girl.x, h, girl.z) + away * RiseFrom;
    if (Vector3.Dot(mark - rise, away) < 0f)
      rise = new Vector3(mark.x, h, mark.z);
    float up = Vector3.Distance(mark, rise);
    float down = Vector3.Distance(rise, hand);
    float total = up + down;
    float split = NemeanPoses.ReelLeft(SmashHold) >= 0f ? 0.25f : down / Mathf.Max(total, 1e-4f);
    Vector3 p;
    float arrive = 0f, left;
    if (s > split)
    {
      // From the mark up to the rise point.
      float w = (s - split) / Mathf.Max(1f - split, 1e-4f);
      p = Vector3.Lerp(rise, mark, w);
      left = (1f - w) * up;
    }
    else
    {
      // From the rise point into his hand, turning to the wrist on the way.
      float w = s / Mathf.Max(split, 1e-4f);
      p = Vector3.Lerp(hand, rise, w);
      arrive = 1f - w;
      left = up;
    }
    var clean = (away - Vector3.up * 0.3f).normalized;
    var heading = Vector3.Slerp(from, clean, Mathf.SmoothStep(0f, 1f, left / 0.4f)).normalized;
    var roll = Vector3.ProjectOnPlane(handRot * Vector3.right, heading);
    if (roll.sqrMagnitude < 1e-6f) roll = Vector3.ProjectOnPlane(Vector3.up, heading);
    roll.Normalize();
    var rot = Quaternion.LookRotation(Vector3.Cross(roll, heading), heading);
    if (arrive > 0f) rot = Quaternion.Slerp(rot, handRot, Mathf.SmoothStep(0f, 1f, arrive));
    head.SetPositionAndRotation(p, rot);
    return Vector3.Distance(hand, p);
  }
}
