using HarmonyLib;
using UnityEngine;

namespace OlympianArsenal.Runtime;

// The per-shot reads: how far out each head is over a shot's age.
public partial class NemeanRig
{
  private static float JabCurve(float t)
  {
    if (t < 0.12f) return Mathf.SmoothStep(0f, 1f, t / 0.12f);
    if (t < 0.2f) return 1f;
    if (t < 0.45f) return Mathf.SmoothStep(1f, 0f, (t - 0.2f) / 0.25f);
    return 0f;
  }

  private static float CounterCurve(float t)
  {
    if (t < 0.15f) return Mathf.SmoothStep(0f, 1f, t / 0.15f);
    if (t < 0.2f) return 1f;
    if (t < 0.42f) return Mathf.SmoothStep(1f, 0f, (t - 0.2f) / 0.22f);
    return 0f;
  }

  private static float LeftAt() => LionsRebound.LeftDelay?.Value ?? 0.25f;

  internal static float RipAt() => LionsRebound.RipDelay?.Value ?? 0.8f;

  // The right head bites fast, holds until the rip, then snaps home.
  private static float ReboundBiteCurve(float t, float rip)
  {
    if (t < 0.08f) return Mathf.SmoothStep(0f, 1f, t / 0.08f);
    if (t < rip + 0.06f) return 1f;
    float k = (t - rip - 0.06f) / 0.14f;
    return k < 1f ? 1f - k * k : 0f;
  }

  // The left head starts shortly before its hit, holds briefly and goes home.
  private static float ReboundLeftCurve(float t, float hit)
  {
    float at = Mathf.Max(0.02f, hit - DragLift);
    if (t < at) return 0f;
    if (t < hit) return Mathf.SmoothStep(0f, 1f, (t - at) / Mathf.Max(0.01f, hit - at));
    if (t < hit + 0.06f) return 1f;
    if (t < hit + 0.23f) return Mathf.SmoothStep(1f, 0f, (t - hit - 0.06f) / 0.17f);
    return 0f;
  }

  private static float AnchorCurve(float t)
  {
    if (t < 0.15f) return Mathf.SmoothStep(0f, 1f, t / 0.15f);
    if (t < 1.35f) return 1f;
    if (t < 1.6f) return Mathf.SmoothStep(1f, 0f, (t - 1.35f) / 0.25f);
    return 0f;
  }
}
