using UnityEngine;

namespace OlympianArsenal.Runtime;

// The heads' way home after drawing: a leap from where the holster left them, or regrowing out
// of the sand where they were lost.
public partial class NemeanRig
{
  private static MaterialPropertyBlock s_tint;
  private static readonly int ColorId = Shader.PropertyToID("_Color");

  // Each head leaps from its holster spot to the gauntlet, or, when the holster has none for
  // it, grows out of the ground's sand in place.
  private void LeapHome(Vector3 homeR, Quaternion rotR, Vector3 homeL, Quaternion rotL,
    ref float outR, ref float outL)
  {
    float t = Time.time - _leapAt;
    if (!_leapInit)
    {
      _leapInit = true;
      var ch = _vis ? _vis.GetComponent<Player>() : null;
      _leapHome[0] = _leapHome[1] = false;
      bool grew = false;
      for (int i = 0; i < 2; i++)
      {
        var home = i == 0 ? homeR : homeL;
        _regrow[i] = !NemeanHolster.LeapStart(_note, i, home, out _leapFrom[i], out _leapRot[i]);
        if (_regrow[i])
        {
          grew = true;
          var mesh = _headF[i] ? _headF[i].transform : null;
          _sandColour = NemeanSand.GroundColour(home);
          _sand[i] = NemeanSand.Begin(mesh, home, NemeanHolster.Grow, _sandColour);
        }
      }
      if (grew && NemeanDust.Ground((homeR + homeL) * 0.5f, 2.5f, out var at))
        NemeanDust.Puff(ch, at, FootStep.MotionType.Land, 0, true);
    }
    bool any = false;
    for (int i = 0; i < 2; i++)
    {
      var h = i == 0 ? _headR : _headL;
      var home = i == 0 ? homeR : homeL;
      float gone = i == 0 ? outR : outL;
      if (!h || _leapHome[i]) continue;
      // A head already out on a shot ends its way home.
      if (gone > 0.01f) { _leapHome[i] = true; EndRegrow(i, true); continue; }
      if (_regrow[i])
      {
        float k = Mathf.Clamp01(t / NemeanHolster.Grow);
        float g = Mathf.InverseLerp(0.25f, 0.95f, k);
        g = g * g * (3f - 2f * g);
        h.localScale *= Mathf.Max(0.001f, g);
        Tint(i, 1f - Mathf.InverseLerp(0.55f, 1f, k));
        if (k >= 1f)
        {
          _leapHome[i] = true;
          EndRegrow(i, false);
          NemeanSounds.Play("home", home, h, -1f);
        }
        else any = true; continue;
      }
      float u = Mathf.Clamp01(t / NemeanHolster.Leap);
      float e = 1f - (1f - u) * (1f - u);
      var p = Vector3.Lerp(_leapFrom[i], home, e) +
        Vector3.up * (NemeanHolster.Arc * Mathf.Sin(Mathf.PI * u));
      h.SetPositionAndRotation(p, Quaternion.Slerp(_leapRot[i], i == 0 ? rotR : rotL, e));
      float d = Vector3.Distance(p, home);
      if (i == 0) outR = d; else outL = d;
      if (u >= 1f)
      {
        _leapHome[i] = true;
        NemeanSounds.Play("home", home, h, -1f);
      }
      else any = true;
    }
    if (!any) _leapAt = -1f;
  }

  private bool Regrowing =>
    (_regrow[0] && !_leapHome[0]) || (_regrow[1] && !_leapHome[1]);

  // The material's own colour where w is 0, the sand's at w 1; the alpha is left as it was.
  private void Tint(int i, float w)
  {
    var h = i == 0 ? _headR : _headL;
    if (!h) return;
    if (_tinted[i] == null)
      _tinted[i] = h.GetComponentsInChildren<Renderer>(true);
    s_tint ??= new MaterialPropertyBlock();
    foreach (var r in _tinted[i])
    {
      if (!r || r is ParticleSystemRenderer) continue;
      var m = r.sharedMaterial;
      if (!m || !m.HasProperty(ColorId)) continue;
      var skin = m.GetColor(ColorId);
      r.GetPropertyBlock(s_tint);
      s_tint.SetColor(ColorId,
        Color.Lerp(skin, new Color(_sandColour.r, _sandColour.g, _sandColour.b, skin.a), w));
      r.SetPropertyBlock(s_tint);
    }
  }

  private void EndRegrow(int i, bool cut)
  {
    if (_tinted[i] != null)
      foreach (var r in _tinted[i])
        if (r && r is not ParticleSystemRenderer) r.SetPropertyBlock(null);
    _tinted[i] = null;
    _regrow[i] = false;
    if (cut && _sand[i]) Object.Destroy(_sand[i].gameObject);
    _sand[i] = null;
  }

  private const float TrailLength = 0.75f;

  private bool _trailSeen;
  private float _trailTime;
  private readonly Vector3[] _trailPos = new Vector3[2];
}
