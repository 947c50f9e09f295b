using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The lash: both heads going out to each side of the target, and the flight every straight
// shot uses.
public partial class NemeanRig
{
  // How far to each side of the target the lash's heads land.
  internal const float LashReach = 2.6f;

  // The lash is over by this age.
  internal const float LashEnd = 0.48f;
  // How long the smash's whip takes to land.
  internal const float SmashWhip = 0.18f;
  // How far short of its target a head stops, so its snout meets it.
  private const float SnoutLength = 0.18f;

  internal static float LashCurve(float t)
  {
    if (t < 0.1f) return Mathf.SmoothStep(0f, 1f, t / 0.1f);
    if (t < 0.3f) return 1f;
    if (t < LashEnd) return Mathf.SmoothStep(1f, 0f, (t - 0.3f) / 0.18f);
    return 0f;
  }

  private Vector3 LashPoint(Vector3 target, float age, float side)
  {
    return LashPointAt(target, _root ? _root.right : Vector3.right,
      _root ? _root.forward : Vector3.forward, age, side);
  }

  // Out to one side of the target, sweeping from behind it to past it over the lash.
  internal static Vector3 LashPointAt(Vector3 target, Vector3 right, Vector3 fwd, float age, float side)
  {
    float along = Mathf.Lerp(-0.6f, 0.6f, Mathf.Clamp01(age / 0.4f));
    return target + right * (LashReach * side) + fwd * along;
  }

  private float Fly(Transform head, Vector3 hand, Quaternion handRot, Vector3 target,
    float e, bool curve, float scale)
  {
    if (!head) return 0f;
    var d = target - hand; float dist = d.magnitude;
    if (dist < 0.05f) return 0f;
    d /= dist;
    var mark = target - d * (0.18f * scale);
    Vector3 pos; Vector3 heading;
    if (curve)
    {
      // A quadratic out of his hand over a point raised above the midpoint.
      var mid = (hand + mark) * 0.5f + Vector3.up * 4.5f;
      float u = e, v = 1f - u;
      pos = v * v * hand + 2f * u * v * mid + u * u * mark;
      heading = 2f * v * (mid - hand) + 2f * u * (mark - mid);
    }
    else
    {
      pos = Vector3.Lerp(hand, mark, e);
      heading = d;
    }
    if (heading.sqrMagnitude < 1e-6f) heading = d;
    heading.Normalize();
    var roll = Vector3.ProjectOnPlane(handRot * Vector3.right, heading);
    if (roll.sqrMagnitude < 1e-6f) roll = Vector3.ProjectOnPlane(Vector3.up, heading);
    roll.Normalize();
    head.SetPositionAndRotation(pos, Quaternion.LookRotation(Vector3.Cross(roll, heading), heading));
    return Vector3.Distance(hand, pos);
  }
}
