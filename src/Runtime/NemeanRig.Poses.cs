using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The arms' poses over the shots, and the smash's hold on his own attack animation.
public partial class NemeanRig
{
  internal const float SmashHold = 0.16f;
  internal const float SmashReelTime = 0.44f;

  // How far above the target the reel lifts a head, and the side offset of paired heads.
  private const float DragLift = 0.12f;
  // How far out from him the reeled head rises.
  private const float RiseFrom = 0.5f;

  private Animator _anim;
  private int _jabState;
  private bool _jabCut;
  private Character _ch;
  private static readonly int s_tagAttack = ZSyncAnimation.GetHash("attack");

  private void ReachArms()
  {
    if (!_upperR || !_upperL) return;
    _poseBones ??= new[] { _spine1, _spine2, _upperR, _foreR, _upperL, _foreL };
    // Last frame's pose is undone only where nothing else has written the bones since.
    if (_armPosed)
    {
      bool his = true;
      for (int i = 0; i < _poseBones.Length; i++)
        if (_poseBones[i] && _poseBones[i].localRotation != _armPost[i]) { his = false; break; }
      if (his)
        for (int i = 0; i < _poseBones.Length; i++)
          if (_poseBones[i]) _poseBones[i].localRotation = _armPre[i];
    }
    _armPosed = false;
    if (m_sheathed || !_root) return;
    int kind = NemeanShots.Current(_nview, out float age, out var target);
    SlowRecovery(kind, age);
    if (kind != 4 && kind != 7 && kind != 5 && kind != 1 && kind != 6)
      return;
    float wall = age;
    if (kind == 7) age = SmashPoseAge(age);
    for (int i = 0; i < _poseBones.Length; i++) if (_poseBones[i]) _armPre[i] = _poseBones[i].localRotation;
    Vector3 aimR, aimL;
    if (kind == 4) { float t = age - NemeanPoses.LashWindup; aimR = LashPoint(target, t, 1f); aimL = LashPoint(target, t, -1f); }
    else if (kind == 5) { var x = NemeanShots.Followed(_nview); aimR = aimL = x ? x.GetCenterPoint() : target; }
    else if (kind == 1) { aimL = JabPoint(target); aimR = aimL; }
    else if (kind == 6) aimR = aimL = target;
    else
    {
      aimR = _headR ? _headR.position : target;
      aimL = _headL ? _headL.position : target;
    }
    var rig = new NemeanPoses.Rig { Root = _root, Spine1 = _spine1, Spine2 = _spine2,
      UpR = _upperR, ForeR = _foreR, HandR = _wristR, UpL = _upperL, ForeL = _foreL, HandL = _wristL };
    NemeanPoses.LastWeight = 0f;
    float fade = kind switch
    {
      6 => AnchorFade(age, target),
      1 => JabFade(age),
      _ => 1f,
    };
    bool posed = NemeanPoses.Apply(in rig, kind, age, aimR, aimL, fade);
    if (kind == 7 && wall > 0.7f && Plugin.TraceAttacks?.Value == true && _nview && _nview.IsOwner())
      Jotunn.Logger.LogInfo($"nemean pose f{Time.frameCount} age {wall:0.000} pose {age:0.000} w {NemeanPoses.LastWeight:0.00} attack {(Ch ? Ch.InAttack() : false)} " +
        $"upR {(_upperR ? _upperR.localEulerAngles.ToString("F0") : "-")} foreR {(_foreR ? _foreR.localEulerAngles.ToString("F0") : "-")} " +
        ArmTrace());
    if (!posed) return;
    for (int i = 0; i < _poseBones.Length; i++) if (_poseBones[i]) _armPost[i] = _poseBones[i].localRotation;
    _armPosed = true;
  }

  private string ArmTrace()
  {
    if (!_upperR || !_foreR || !_wristR || !_root) return "";
    var u = _upperR.position; var f = _foreR.position; var w = _wristR.position;
    // In arm lengths, so it reads the same at any body scale.
    float scale = Vector3.Distance(u, f) + Vector3.Distance(f, w);
    Vector3 hand = _root.InverseTransformDirection(w - u) / scale;
    // Both axes in torso space, so the trace reads the same whichever way he faces.
    var line = (w - u).normalized;
    Vector3 elbow = _root.InverseTransformDirection(Vector3.ProjectOnPlane(f - u, line)).normalized;
    return $"hand {hand.x:0.00} {hand.y:0.00} {hand.z:0.00} elbow {elbow.x:0.00} {elbow.y:0.00} {elbow.z:0.00}";
  }

  // The anchor's pose fades out once he has come within reach of the spot.
  private float _anchorShot = -1f, _anchorArrived = -1f;

  private float AnchorFade(float age, Vector3 spot)
  {
    float shot = Time.time - age;
    if (Mathf.Abs(shot - _anchorShot) > 0.05f) { _anchorShot = shot; _anchorArrived = -1f; }
    if (_anchorArrived < 0f && age > 0.2f && _root &&
      Vector3.Distance(_root.position + Vector3.up * 1.1f, spot) < 2.3f) _anchorArrived = age;
    return _anchorArrived < 0f ? 1f : 1f - Mathf.Clamp01((age - _anchorArrived) / 0.15f);
  }

  // The jab's pose lets go once the animator moves on to another attack state.
  private float _jabShot = -1f, _jabFade = 1f;

  private float JabFade(float age)
  {
    if (!_anim) _anim = _vis ? _vis.GetComponentInChildren<Animator>() : null;
    if (!_anim) return 1f;
    float shot = Time.time - age;
    bool fresh = Mathf.Abs(shot - _jabShot) > 0.05f;
    var now = _anim.GetCurrentAnimatorStateInfo(0);
    bool trans = _anim.IsInTransition(0);
    var next = trans ? _anim.GetNextAnimatorStateInfo(0) : now;
    if (fresh)
    {
      _jabShot = shot;
      _jabFade = 1f;
      _jabCut = false;
      _jabState = trans && next.tagHash == s_tagAttack ? next.fullPathHash : now.fullPathHash;
      return 1f;
    }
    if (!_jabCut)
    {
      if ((now.tagHash == s_tagAttack && now.fullPathHash != _jabState) ||
        (trans && next.tagHash == s_tagAttack && next.fullPathHash != _jabState))
      {
        _jabCut = true;
        if (Plugin.TraceAttacks?.Value == true && _nview && _nview.IsOwner())
          Jotunn.Logger.LogInfo($"nemean jab pose: next attack at {age:0.000} s, letting go");
      }
    }
    if (_jabCut) _jabFade = Mathf.Max(0f, _jabFade - Time.deltaTime / 0.08f);
    return _jabFade;
  }


  private Character Ch { get { if (!_ch) _ch = _vis ? _vis.GetComponent<Character>() : null; return _ch; } }

  // The smash pose's age: held at the reel's end while his own attack still runs, then
  // skipped past the slam and run on faster, or skipped when he moves off.
  private float _poseShot = -1f, _poseExtra;
  private bool _poseSlamOver;

  private float SmashPoseAge(float age)
  {
    float shot = Time.time - age;
    if (Mathf.Abs(shot - _poseShot) > 0.05f)
    {
      _poseShot = shot;
      _poseExtra = 0f;
      _poseSlamOver = false;
    }
    float p = age - _poseExtra;
    float reelEnd = 0.94f;
    bool busy = Ch && Ch.InAttack();
    if (p > reelEnd && !_poseSlamOver)
    {
      if (busy) { _poseExtra = age - reelEnd; p = reelEnd; }
      else _poseSlamOver = true;
    }
    if (_poseSlamOver && busy)
    {
      if (p < 1.55f) { _poseExtra -= 1.55f - p; p = 1.55f; }
      _poseExtra -= Time.deltaTime * 3f; 
      p = age - _poseExtra;
    }
    else if (p > reelEnd && p < 1.55f && Ch && Ch.GetVelocity().magnitude > 1f)
    {
      _poseExtra -= 1.55f - p;
      p = 1.55f;
    }
    return p;
  }

  // Slows his attack animation while the smash pose asks for it, and restores it after.
  private bool _slowed = false;

  private void SlowRecovery(int kind, float age)
  {
    if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
    if (Ch == null || Ch.GetZAnim() == null) return;
    float want = kind == 7 ? NemeanPoses.SmashAnimSpeed(age) : 1f;
    if (want < 0.999f && Ch.InAttack()) { Ch.GetZAnim().SetSpeed(want); _slowed = true; return; }
    if (_slowed) { _slowed = false; if (Ch.InAttack()) Ch.GetZAnim().SetSpeed(1f); }
  }
}
